/*
 * Creates one width dimension and one depth dimension for each room visible in the active Revit
 * floor plan. Execute passes a license gate, and ExecuteLicensed then gathers the rooms with
 * positive area in the view. It runs TryDimensionRoom on each of them inside one transaction and
 * counts the outcomes. For each room, the longest boundary loop becomes a list of per-segment
 * records. That loop is tested as an axis-aligned rectangle after collinear pieces are merged; if
 * the test fails, it is tested again after short return segments beside curtain walls are removed.
 * Rectangular rooms get short detail-line markers at their extents, and these markers are the
 * references for the two new dimensions. Static fields hold the counts and text audits of the
 * latest run; they are reset when a run starts and filled as it goes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;

namespace RevitAIPlugin.Commands
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class RoomDimensionCommand : IExternalCommand
    {
        /// <summary>
        /// Holds the facts about one boundary segment, kept in the same order as the room's
        /// boundary loop. The host flags come from the element that the segment's ElementId
        /// resolves to.
        /// </summary>
        private sealed class BoundarySegInfo
        {
            public Line Curve;
            public ElementId ElementId;
            public Element HostElement;
            public bool IsCurtainWall;
            public bool IsRoomSeparator;
            public bool IsWall;
            public bool IsHostUnknown;
            public double LengthFt;
            public XYZ Direction2d;
            public bool OpeningReturnAllowed;
        }

        /// <summary>
        /// The three outcomes of one room, which ExecuteLicensed tallies into the dimensioned,
        /// irregular and other counters.
        /// </summary>
        private enum RoomDimensionResult
        {
            Dimensioned = 0,
            IrregularSkipped = 1,
            Other = 2
        }

        /// <summary>Diagnostics: rooms found in active plan.</summary>
        public static int LastRoomsFound;

        /// <summary>Diagnostics: rooms that received two room dimensions.</summary>
        public static int LastRoomsDimensioned;

        /// <summary>Diagnostics: rooms skipped due to irregular trace (v1 requires 4-corner rectangle).</summary>
        public static int LastRoomsIrregularSkipped;

        /// <summary>Diagnostics: rooms skipped due to other failures.</summary>
        public static int LastRoomsOtherSkipped;

        /// <summary>Last deterministic path audit.</summary>
        public static string LastManualAudit = "";

        /// <summary>
        /// CW-bounded rooms may include short door/sliding-door return segments
        /// (shorter than this) on otherwise collinear curtain wall. Longer
        /// dog-leg returns are treated as real candidate dogleg.
        /// </summary>
        private const double CwOpeningReturnMaxLengthFt = 0.8202099737532809; // ~ 250 mm

        /// <summary>Direction-level curtain-wall opening return audit.</summary>
        public static string LastCwOpeningAudit = "";

        /// <summary>
        /// The license check runs before any document access. When it fails, the command returns
        /// Cancelled with a message and does not touch the model.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!RevitAIPlugin.Shared.Licensing.GalroLiaLicenseGate.EnsureLicensed(commandData)) { message = "GalroLia is not licensed."; return Result.Cancelled; }
            return ExecuteLicensed(commandData, ref message, elements);
        }

        /// <summary>
        /// Does the real work once licensing has passed. It resets the static diagnostics,
        /// processes every qualifying room in the active view and then writes the summary audit. It
        /// returns Failed only when the view is not a plan or when an exception escapes.
        /// </summary>
        internal Result ExecuteLicensed(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            Document doc = commandData.Application.ActiveUIDocument.Document;
            View view = doc.ActiveView;
            // The diagnostics are static, so they are cleared at the start of every run; callers
            // always read the values of the most recent run only.
            LastRoomsFound = 0;
            LastRoomsDimensioned = 0;
            LastRoomsIrregularSkipped = 0;
            LastRoomsOtherSkipped = 0;
            LastManualAudit = "";
            LastCwOpeningAudit = "";

            try
            {
                // Only plan views are accepted, because all the geometry below is flattened to XY
                // and dimensioned in that plane.
                if (view as ViewPlan == null)
                {
                    ShowDialog("Room Dimensions", "Run this command in a floor plan view.");
                    return Result.Failed;
                }

                // The collector is limited to the active view. Rooms with zero area (unplaced or
                // not enclosed) are dropped, so they never reach TryDimensionRoom.
                var rooms = new FilteredElementCollector(doc, view.Id)
                    .OfCategory(BuiltInCategory.OST_Rooms)
                    .WhereElementIsNotElementType()
                    .Cast<Room>()
                    .Where(r => r != null && r.Area > 0)
                    .ToList();

                LastRoomsFound = rooms.Count;

                if (rooms.Count == 0)
                {
                    ShowDialog("Room Dimensions", "No valid rooms found in this view.");
                    return Result.Succeeded;
                }

                int dimensionedRooms = 0;
                int irregularSkipped = 0;
                int otherSkipped = 0;

                // All rooms share one transaction. If an exception escapes the loop, the
                // transaction is disposed without Commit and Revit rolls back every room's markers
                // and dimensions.
                using (Transaction t = new Transaction(doc, "Auto Room Dimensions"))
                {
                    t.Start();

                    foreach (Room room in rooms)
                    {
                        // Each room ends in exactly one of the three result buckets, so
                        // dimensioned + irregular + other always equals the number of rooms found.
                        RoomDimensionResult result = TryDimensionRoom(doc, view, room);

                        if (result == RoomDimensionResult.Dimensioned)
                            dimensionedRooms++;
                        else if (result == RoomDimensionResult.IrregularSkipped)
                            irregularSkipped++;
                        else
                            otherSkipped++;
                    }

                    // Commit is reached only after every room has been tried. Rooms that returned
                    // early still keep whatever they created before they returned.
                    t.Commit();
                }

                LastRoomsDimensioned = dimensionedRooms;
                LastRoomsIrregularSkipped = irregularSkipped;
                LastRoomsOtherSkipped = otherSkipped;

                // LastCwOpeningAudit was built up room by room during the loop, so it goes at the
                // end of this summary. The Result line says CompletedWithSkips whenever no room
                // was dimensioned, even though the command itself still returns Succeeded.
                LastManualAudit =
                    "ROOM DIMENSION MANUAL AUDIT" + Environment.NewLine +
                    "---------------------------" + Environment.NewLine +
                    "ManualCommandClass=RoomDimensionCommand" + Environment.NewLine +
                    "ManualGeometryMethod=TryDimensionRoom" + Environment.NewLine +
                    "RoomsFound=" + LastRoomsFound + Environment.NewLine +
                    "RoomsDimensioned=" + dimensionedRooms + Environment.NewLine +
                    "RoomsIrregularSkipped=" + irregularSkipped + Environment.NewLine +
                    "RoomsOtherSkipped=" + otherSkipped + Environment.NewLine +
                    "Result=" + (dimensionedRooms > 0 ? "Succeeded" : "CompletedWithSkips") + Environment.NewLine +
                    LastCwOpeningAudit;

                ShowDialog("Room Dimensions",
                    "Done.\n" +
                    "- Rooms dimensioned: " + dimensionedRooms + "\n" +
                    "- Irregular rooms skipped: " + irregularSkipped);

                // Succeeded is returned even when every room was skipped; the skip counts are only
                // reported through the dialog and the audit.
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // On failure the audit is replaced by a short block, so the per-room curtain-wall
                // audit gathered so far is not included in it.
                LastManualAudit =
                    "ROOM DIMENSION MANUAL AUDIT" + Environment.NewLine +
                    "Result=Failed" + Environment.NewLine +
                    "ExceptionMessage=" + ex.Message + Environment.NewLine;
                ShowDialog("Exact Error", ex.ToString());
                message = ex.Message;
                return Result.Failed;
            }
        }

        /// <summary>Headless runs must not show TaskDialog (prompts unknown title / blocks automation).</summary>
        private static void ShowDialog(string title, string body)
        {
            // When silent execution is on, no dialog is shown at all, so batch runs never wait on
            // user input.
            if (RevitAIPlugin.Shared.GalroLiaOneClickContext.SilentExecution) return;
            TaskDialog.Show(title ?? "Room Dimensions", body ?? "");
        }

        /// <summary>
        /// Dimension a rectangular room with one width dimension and one depth
        /// dimension. Each dimension references two short detail-line markers placed
        /// at the room's extents; the dimension lines sit a quarter of the way into
        /// the room. Rooms whose boundary is not an axis-aligned rectangle (after
        /// stripping short curtain-wall opening returns) are skipped.
        /// </summary>
        private static RoomDimensionResult TryDimensionRoom(Document doc, View view, Room room)
        {
            // This repeats the filter in ExecuteLicensed, so the method is also safe when called
            // with a room that was not filtered.
            if (room == null || room.Area <= 0)
                return RoomDimensionResult.Other;

            SpatialElementBoundaryOptions opts = new SpatialElementBoundaryOptions();
            // The default boundary options are used. The segments come back grouped into loops:
            // the outer boundary plus any inner loops around islands.
            IList<IList<BoundarySegment>> loops = room.GetBoundarySegments(opts);

            if (loops == null || loops.Count == 0)
                return RoomDimensionResult.Other;

            // The loop with the longest perimeter is taken as the outer boundary, and inner loops
            // are ignored. Fewer than four segments cannot form a rectangle.
            IList<BoundarySegment> mainLoop = loops.OrderByDescending(l => GetLoopPerimeter(l)).FirstOrDefault();
            if (mainLoop == null || mainLoop.Count < 4)
                return RoomDimensionResult.Other;

            List<BoundarySegInfo> segInfos;
            // The build fails if any segment is not a straight line, so a room with an arc on its
            // outer loop ends as Other rather than as IrregularSkipped.
            if (!TryBuildBoundarySegInfos(doc, mainLoop, out segInfos))
                return RoomDimensionResult.Other;

            var rawLines = new List<Line>();
            for (int i = 0; i < segInfos.Count; i++)
                rawLines.Add(segInfos[i].Curve);
            if (rawLines.Count < 4)
                return RoomDimensionResult.Other;

            // Try the strict rectangular fast path first.
            var mergedLines = rawLines;
            // These three values stay false or zero on the fast path. They feed the curtain-wall
            // audit even when no stripping is attempted.
            bool repairedOpeningReturn = false;
            int cwOpeningReturnsDetected = 0;
            int cwOpeningReturnsIgnored = 0;

            bool cwCwPresentCtx;
            bool cwCwOpeningPresentCtx;
            bool cwSeparatorPresentCtx;
            // The context is computed up front, so the audit can report curtain-wall and separator
            // presence on both the success path and the skip path.
            AnalyzeCurtainWallSeparatorContext(doc, segInfos,
                out cwCwPresentCtx, out cwCwOpeningPresentCtx, out cwSeparatorPresentCtx);

            // The strict test merges collinear pieces itself, so a wall split into several
            // collinear segments still passes without any repair.
            if (!IsRectangularRoomBoundary(rawLines))
            {
                List<Line> candidateLines;
                // The repair is accepted only if the stripped and re-joined lines pass the same
                // strict rectangle test. Otherwise the room is reported as irregular.
                if (TryStripCurtainWallOpeningReturns(doc, segInfos, out candidateLines,
                        out cwOpeningReturnsDetected, out cwOpeningReturnsIgnored)
                    && candidateLines != null && candidateLines.Count >= 4
                    && IsRectangularRoomBoundary(candidateLines))
                {
                    mergedLines = candidateLines;
                    repairedOpeningReturn = true;
                }
                else
                {
                    // The audit is written before the early return, so skipped rooms are recorded
                    // as well. A room with no curtain wall, no separator and no repair writes
                    // nothing here.
                    AppendCwOpeningAudit(room, cwCwPresentCtx, cwCwOpeningPresentCtx, cwSeparatorPresentCtx,
                        repairedOpeningReturn, cwOpeningReturnsDetected, cwOpeningReturnsIgnored,
                        false, "IrregularSkipped");
                    return RoomDimensionResult.IrregularSkipped;
                }
            }

            // The audit is written before the axis and size checks that follow, so a room recorded
            // as ClassifyOk can still end as Other.
            AppendCwOpeningAudit(room, cwCwPresentCtx, cwCwOpeningPresentCtx, cwSeparatorPresentCtx,
                repairedOpeningReturn, cwOpeningReturnsDetected, cwOpeningReturnsIgnored,
                true, "ClassifyOk");

            // v1 supports only axis-aligned rectangular rooms (4 cardinal walls).
            foreach (Line l in mergedLines)
            {
                XYZ p0 = l.GetEndPoint(0);
                XYZ p1 = l.GetEndPoint(1);
                XYZ dir = (p1 - p0).Normalize();
                dir = new XYZ(dir.X, dir.Y, 0).Normalize();
                // 0.98 on a unit vector lets a line deviate about 11.5 degrees from an axis. Any
                // line outside that band on both axes sends the room to Other.
                bool isX = Math.Abs(dir.X) > 0.98;
                bool isY = Math.Abs(dir.Y) > 0.98;
                if (!isX && !isY)
                    return RoomDimensionResult.Other;
            }

            // Compute the inner bounding box from the merged line set so all
            // coordinate reads are consistent with the actual used geometry.
            var allPts = new List<XYZ>();
            // The extents come from the line endpoints flattened to Z = 0. For an unmerged raw
            // set, the extra midpoints of split walls do not change the min and max.
            foreach (Line l in mergedLines)
            {
                allPts.Add(new XYZ(l.GetEndPoint(0).X, l.GetEndPoint(0).Y, 0));
                allPts.Add(new XYZ(l.GetEndPoint(1).X, l.GetEndPoint(1).Y, 0));
            }

            double minX = allPts.Min(p => p.X), maxX = allPts.Max(p => p.X);
            double minY = allPts.Min(p => p.Y), maxY = allPts.Max(p => p.Y);

            // Revit internal units are feet, so width and height, and the 0.6 threshold below, are
            // in feet.
            double width = maxX - minX;
            double height = maxY - minY;

            // Very small rooms are failures (likely noise).
            if (width < 0.6 || height < 0.6)
                return RoomDimensionResult.Other;

            // Marker positions at the midpoints of the four room extents.
            XYZ wLeft = new XYZ(minX, (minY + maxY) / 2.0, 0);
            XYZ wRight = new XYZ(maxX, (minY + maxY) / 2.0, 0);
            // Each marker sits at the middle of a room edge. The width markers are on the left and
            // right edges, and the depth markers are on the bottom and top edges.
            XYZ dBottom = new XYZ((minX + maxX) / 2.0, minY, 0);
            XYZ dTop = new XYZ((minX + maxX) / 2.0, maxY, 0);

            // Dimension line offsets: a quarter of the extent, at least 0.7 ft, at most 45%.
            double stripY = Math.Max(height * 0.25, 0.7);
            // Example: a 20 x 12 ft room gives stripX = max(5, 0.7) = 5 and stripY = max(3, 0.7) =
            // 3, and neither is capped. A 1 ft deep room gives max(0.25, 0.7) = 0.7, which is then
            // capped to 0.45, so the line stays inside the room.
            double stripX = Math.Max(width * 0.25, 0.7);
            stripY = Math.Min(stripY, height * 0.45);
            stripX = Math.Min(stripX, width * 0.45);

            // Width dimension line (horizontal), positioned at stripY from the bottom inner edge.
            XYZ l5 = new XYZ(minX, minY + stripY, 0);
            XYZ l6 = new XYZ(maxX, minY + stripY, 0);
            // The width dimension line runs the full room width at height minY + stripY, parallel
            // to the X axis that it measures.
            Line widthLineCurve = Line.CreateBound(l5, l6);

            // Depth dimension line (vertical), positioned at stripX from the left inner edge.
            XYZ d25 = new XYZ(minX + stripX, minY, 0);
            XYZ d75 = new XYZ(minX + stripX, maxY, 0);
            // The depth dimension line runs the full room depth at minX + stripX, parallel to the
            // Y axis that it measures.
            Line depthLineCurve = Line.CreateBound(d25, d75);

            // Build short markers perpendicular to each dimension direction; their
            // detail-curve references anchor the dimensions.
            ReferenceArray widthRefs = BuildMarkerReferenceArray(doc, view, new List<XYZ>
            {
                wLeft,
                wRight
            }, XYZ.BasisY);

            // The depth markers lie along X, which is perpendicular to the vertical depth
            // measurement. Likewise, the width markers above lie along Y, across the horizontal
            // width.
            ReferenceArray depthRefs = BuildMarkerReferenceArray(doc, view, new List<XYZ>
            {
                dBottom,
                dTop
            }, XYZ.BasisX);

            // A marker whose detail curve or reference could not be obtained is left out of the
            // array, so fewer than two references means there is nothing to measure between.
            if (widthRefs == null || widthRefs.Size < 2) return RoomDimensionResult.Other;
            if (depthRefs == null || depthRefs.Size < 2) return RoomDimensionResult.Other;

            // The width dimension is created before the depth dimension is checked. If the depth
            // one fails, the width dimension stays in the transaction while the room counts as
            // Other.
            Dimension widthDim = doc.Create.NewDimension(view, widthLineCurve, widthRefs);
            if (widthDim == null)
                return RoomDimensionResult.Other;

            Dimension depthDim = doc.Create.NewDimension(view, depthLineCurve, depthRefs);
            if (depthDim == null)
                return RoomDimensionResult.Other;

            return RoomDimensionResult.Dimensioned;
        }

        /// <summary>
        /// Build a direct, same-order list of boundary segment facts (line, host element,
        /// CW classification, separator classification, direction) for one loop, taken
        /// straight from the boundary segment output.
        /// </summary>
        private static bool TryBuildBoundarySegInfos(Document doc, IList<BoundarySegment> mainLoop,
            out List<BoundarySegInfo> infos)
        {
            // An empty list is assigned first, so the out value is never null, even on an early
            // false return.
            infos = new List<BoundarySegInfo>();
            if (doc == null || mainLoop == null) return false;

            for (int i = 0; i < mainLoop.Count; i++)
            {
                BoundarySegment bs = mainLoop[i];
                // A single null or non-line segment rejects the whole loop, because the later
                // geometry tests assume straight segments only.
                if (bs == null) return false;

                Line ln = bs.GetCurve() as Line;
                if (ln == null) return false;

                ElementId eid = bs.ElementId;
                Element host = null;
                try
                {
                    // An element is looked up only for a real, non-zero id. Lookup errors are
                    // swallowed, which leaves host null so that every host flag below comes out
                    // false.
                    if (eid != null && eid != ElementId.InvalidElementId &&
                        RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(eid) != 0L)
                    {
                        host = doc.GetElement(eid);
                    }
                }
                catch { }

                var w = host as Wall;
                // A curtain wall is a Wall whose type kind is Curtain. IsWall is set only for
                // non-curtain walls, so the two flags never both hold.
                bool isCurtainWallB = (w != null && w.WallType != null && w.WallType.Kind == WallKind.Curtain);
                bool isWallB = (w != null && !isCurtainWallB);
                bool isRoomSepB = (host != null && host.Category != null &&
                    RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(host.Category.Id) ==
                    (long)BuiltInCategory.OST_RoomSeparationLines);
                // Unknown host is decided from the id alone. A valid id whose element lookup
                // failed gives neither unknown nor any other host flag.
                bool unknownHostB = (eid == null || eid == ElementId.InvalidElementId ||
                    RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(eid) == 0L);

                // The direction is null for a segment with no length in plan, and the candidate
                // test later rejects segments with a null direction.
                XYZ segDir = Get2DDirection(ln);

                infos.Add(new BoundarySegInfo
                {
                    Curve = ln,
                    ElementId = eid,
                    HostElement = host,
                    IsCurtainWall = isCurtainWallB,
                    IsRoomSeparator = isRoomSepB,
                    IsWall = isWallB,
                    IsHostUnknown = unknownHostB,
                    LengthFt = ln.Length,
                    Direction2d = segDir,
                    OpeningReturnAllowed = false
                });
            }

            // Fewer than four usable segments cannot form a rectangle, so the build reports
            // failure even though the list has been filled.
            return infos.Count >= 4;
        }

        /// <summary>Does the boundary loop actually touch curtain-wall / room-separator elements?</summary>
        private static void AnalyzeCurtainWallSeparatorContext(Document doc, List<BoundarySegInfo> segs,
            out bool cwPresent, out bool cwOpeningPresent, out bool separatorPresent)
        {
            cwPresent = false;
            cwOpeningPresent = false;
            separatorPresent = false;
            if (segs == null) return;
            // The set holds wall id values so that each curtain wall's inserts are queried only
            // once, even when that wall hosts several boundary segments.
            var cwWallsSeen = new HashSet<long>();
            for (int i = 0; i < segs.Count; i++)
            {
                BoundarySegInfo info = segs[i];
                if (info == null) continue;
                if (info.IsRoomSeparator) separatorPresent = true;
                if (!info.IsCurtainWall) continue;
                cwPresent = true;
                Wall w = info.HostElement as Wall;
                // Segments flagged as curtain wall always come from a Wall host, so w is non-null
                // whenever this branch is reached.
                if (w != null && !cwWallsSeen.Contains(RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(w.Id)))
                {
                    cwWallsSeen.Add(RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(w.Id));
                    // The opening flag becomes true if any curtain wall on the loop reports an
                    // insert. It is never reset to false during the scan.
                    if (CurtainWallHasOpeningInsert(w)) cwOpeningPresent = true;
                }
            }
        }

        /// <summary>
        /// Returns true as soon as any insert id resolves to an element, whatever that element's
        /// type is. Failures from the API are swallowed and the result is false.
        /// </summary>
        private static bool CurtainWallHasOpeningInsert(Wall wall)
        {
            if (wall == null) return false;
            try
            {
                // The four true arguments ask for openings, shadows, embedded walls and shared
                // embedded inserts to be included in the list.
                IList<ElementId> inserts = wall.FindInserts(true, true, true, true);
                if (inserts == null || inserts.Count == 0) return false;
                Document doc = wall.Document;
                for (int i = 0; i < inserts.Count; i++)
                {
                    Element e = doc.GetElement(inserts[i]);
                    if (e == null) continue;
                    // Either branch returns true, so only inserts that do not resolve to an
                    // element are skipped.
                    if (e is FamilyInstance) return true;
                    // non-door/window inserts like panels also indicate an opening
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// For a CW-bounded room, drop short door/sliding-door return segments next to
        /// a curtain-wall run. Runs only after the strict rectangular check fails and
        /// only when the loop has curtain wall with inserts and a room separator.
        /// Outputs the detected/ignored return counts for the audit.
        /// </summary>
        private static bool TryStripCurtainWallOpeningReturns(Document doc, List<BoundarySegInfo> segs,
            out List<Line> repairedLines, out int returnsDetected, out int returnsIgnored)
        {
            repairedLines = null;
            returnsDetected = 0;
            returnsIgnored = 0;
            // The out values are set before any early return, so the audit always receives defined
            // counts.
            if (doc == null || segs == null || segs.Count < 4) return false;

            bool cwPresent;
            bool cwOpeningPresent;
            bool separatorPresent;
            AnalyzeCurtainWallSeparatorContext(doc, segs, out cwPresent, out cwOpeningPresent, out separatorPresent);
            // Stripping is tried only when the loop has a room separator, a curtain wall and a
            // curtain wall with an insert, all three. Any other loop keeps its irregular result.
            if (!separatorPresent || !cwPresent || !cwOpeningPresent) return false;

            // The stripping works on a copy, so the original segment list stays unchanged for the
            // caller.
            var work = new List<BoundarySegInfo>(segs);
            bool anyStripped = false;
            // At most eight passes are made. One removal can make a neighbor a new candidate, for
            // example when a second short return is joined to a curtain-wall run.
            for (int iter = 0; iter < 8; iter++)
            {
                bool changed = false;
                // The scan runs backwards so that RemoveAt does not shift the indices still to be
                // visited. It stops before the loop drops below four segments.
                for (int i = work.Count - 1; i >= 0; i--)
                {
                    if (work.Count < 4) break;
                    if (!IsCurtainWallOpeningReturnCandidate(work, i)) continue;
                    returnsDetected++;
                    work.RemoveAt(i);
                    returnsIgnored++;
                    anyStripped = true;
                    changed = true;
                }
                if (!changed) break;
            }

            // Success requires at least one removal and four or more remaining segments. The
            // detected and ignored counts rise together with each removal, so they are always
            // equal.
            if (!anyStripped || work.Count < 4) return false;
            repairedLines = new List<Line>();
            for (int i = 0; i < work.Count; i++) repairedLines.Add(work[i].Curve);
            // Close the gaps the removed returns leave: each line is made to start where the one
            // before it ends, and a line parallel to that one moves with its start.
            for (int k = 1, n = repairedLines.Count; k <= 2 * n; k++)
            {
                // k runs twice around the list, modulo n, so changes to the first line made on the
                // closing step of the first lap are carried through on the second lap.
                Line prev = repairedLines[(k - 1) % n], cur = repairedLines[k % n];
                XYZ joint = prev.GetEndPoint(1), start = cur.GetEndPoint(0);
                // Lines that are already joined within 0.0001 ft are left as they are.
                if (joint.IsAlmostEqualTo(start, 0.0001)) continue;
                XYZ dPrev = Get2DDirection(prev), dCur = Get2DDirection(cur);
                // A dot product of at least 0.999 means the two lines point the same way (within
                // about 2.6 degrees). Opposite-facing lines do not count as parallel here.
                bool parallel = dPrev != null && dCur != null && dPrev.DotProduct(dCur) >= 0.999;
                // Example: prev ends at (10,0) and cur runs from (10,0.5) to (10,8). Because the
                // two are not parallel, cur becomes (10,0) to (10,8). A parallel cur is instead
                // shifted by joint minus start to keep its length. If CreateBound throws (for
                // example on a near-zero length), the old line is kept.
                try { repairedLines[k % n] = Line.CreateBound(joint, cur.GetEndPoint(1) + (parallel ? joint - start : XYZ.Zero)); }
                catch { }
            }
            return true;
        }

        /// <summary>
        /// A short, axis-aligned segment is eligible to be removed only when one
        /// neighbor is a curtain-wall segment, the segment is perpendicular to that
        /// curtain-wall run, and the other neighbor is a wall, curtain wall, room
        /// separator or unknown host. Room-separator segments and segments longer than
        /// the opening-return band are never stripped.
        /// </summary>
        private static bool IsCurtainWallOpeningReturnCandidate(List<BoundarySegInfo> loop, int index)
        {
            // Index checks protect against calls from the reverse scan after removals. The
            // neighbors are taken with wraparound, so the first and last segments are also
            // adjacent.
            if (loop == null || index < 0 || index >= loop.Count) return false;
            BoundarySegInfo seg = loop[index];
            if (seg == null || seg.Direction2d == null) return false;
            // A segment longer than the opening-return limit is never removed, whatever its host.
            if (seg.LengthFt > CwOpeningReturnMaxLengthFt) return false;

            bool segIsHorizontal;
            if (!TryGetAxisAlignedDirection(seg.Curve, out segIsHorizontal)) return false;

            // Explicit room separators are never opening-return candidates.
            if (seg.IsRoomSeparator) return false;

            // Wall-hosted shorts are limited to ~150 mm.
            if (seg.IsWall && seg.LengthFt > 0.49212598425196846) return false;

            // Example: a wall-hosted segment of 0.6 ft is rejected by the check above. An
            // unknown-host segment of 0.6 ft passes it, because such segments use the 0.82 ft
            // limit.
            int count = loop.Count;
            // The neighbors wrap around the loop, so index 0 uses the last segment as its
            // predecessor.
            BoundarySegInfo before = loop[(index - 1 + count) % count];
            BoundarySegInfo after = loop[(index + 1) % count];
            if (before == null || after == null || before.Direction2d == null || after.Direction2d == null)
                return false;

            // At least one neighbor must be a curtain-wall segment.
            if (!before.IsCurtainWall && !after.IsCurtainWall)
                return false;

            // The curtain-wall neighbor is the collinear run.
            BoundarySegInfo longRun = before.IsCurtainWall ? before : after;

            // Return must be PERPENDICULAR to the long run. Parallel same-axis CW
            // inline connector (door sharing a CW leg) is not an opening-return post.
            if (Math.Abs(seg.Direction2d.DotProduct(longRun.Direction2d)) > 0.2) return false;

            // The neighbor that is not the curtain-wall run must be a separator, a curtain wall, a
            // wall or an unknown host. A segment hosted by some other kind of element on that side
            // blocks removal.
            BoundarySegInfo wallOthers = before.IsCurtainWall ? after : before;
            if (!wallOthers.IsRoomSeparator && !wallOthers.IsHostUnknown && !wallOthers.IsCurtainWall && !wallOthers.IsWall)
                return false;

            // Short criterion: curtain-wall hosted segments must be within ~0.492 ft
            // to be stripped.
            if (!seg.IsHostUnknown && !seg.IsWall)
            {
                // Only a segment with a known host that is not a wall reaches this check. If it is
                // a curtain wall, it must be 0.492 ft or shorter. A known host of any other kind
                // passes with the 0.82 ft limit.
                if (seg.IsCurtainWall || seg.IsRoomSeparator)
                {
                    if (!(seg.IsCurtainWall && seg.LengthFt <= 0.49212598425196846))
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Appends one text block per qualifying room to LastCwOpeningAudit. ExecuteLicensed copies
        /// that text into the final summary after all rooms are done.
        /// </summary>
        private static void AppendCwOpeningAudit(Room room,
            bool cwPresent, bool cwOpeningPresent, bool separatorPresent,
            bool historicalPathUsed, int returnsDetected, int returnsIgnored,
            bool architecturalResolved, string stage)
        {
            // Only emit the CW-opening audit group when some relevant plumbing is
            // present, so normal runs keep identical audit contents.
            if (!cwPresent && !separatorPresent && !historicalPathUsed) return;
            // The room name is read defensively. A missing parameter or a null value leaves an
            // empty name instead of stopping the audit.
            string roomName = "";
            try { if (room != null) roomName = room.get_Parameter(BuiltInParameter.ROOM_NAME).AsString() ?? ""; } catch { }
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("ROOM DIMENSION CURTAIN-WALL OPENING AUDIT");
            sb.AppendLine("-----------------------------------------");
            sb.AppendLine("RoomId=" + (room != null ? RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(room.Id) : 0L));
            sb.AppendLine("RoomName=" + roomName);
            sb.AppendLine("CurtainWallPresent=" + (cwPresent ? "yes" : "no"));
            sb.AppendLine("CurtainWallOpeningPresent=" + (cwOpeningPresent ? "yes" : "no"));
            sb.AppendLine("RoomSeparatorPresent=" + (separatorPresent ? "yes" : "no"));
            sb.AppendLine("HistoricalSeparatorPathUsed=" + (historicalPathUsed ? "yes" : "no"));
            sb.AppendLine("OpeningReturnSegmentsDetected=" + returnsDetected);
            sb.AppendLine("OpeningReturnSegmentsIgnored=" + returnsIgnored);
            sb.AppendLine("ArchitecturalBoundaryResolved=" + (architecturalResolved ? "yes" : "no"));
            sb.AppendLine("Stage=" + stage);
            // The blocks are appended, not replaced, so the audit lists every qualifying room of
            // the current run in processing order.
            LastCwOpeningAudit += sb.ToString();
        }

        /// <summary>
        /// The lines must arrive in loop order. Both the collinear merge and the adjacency checks
        /// below compare each line with the next one, wrapping around.
        /// </summary>
        private static bool IsRectangularRoomBoundary(List<Line> rawLines)
        {
            // Example: a room whose top wall is split into two collinear segments has five lines,
            // and the merge brings it back to four.
            var lines = MergeCollinearBoundaryLines(rawLines);
            // Anything other than exactly four merged sides, such as an L-shape with six, is not a
            // rectangle.
            if (lines.Count != 4)
                return false;

            bool[] isHorizontal = new bool[4];
            for (int i = 0; i < 4; i++)
            {
                if (!TryGetAxisAlignedDirection(lines[i], out isHorizontal[i]))
                    return false;
            }

            // Adjacent sides must alternate between horizontal and vertical. Two horizontal sides
            // in a row mean a step in the outline.
            for (int i = 0; i < 4; i++)
            {
                if (isHorizontal[i] == isHorizontal[(i + 1) % 4])
                    return false;
            }

            // Opposite sides must be parallel within about 11.5 degrees, which also accepts a pair
            // running in opposite directions.
            if (!AreRoughlyParallel(lines[0], lines[2])) return false;
            if (!AreRoughlyParallel(lines[1], lines[3])) return false;

            var vertices = GetOrderedLoopVertices(lines);
            if (vertices == null || vertices.Count < 4)
                return false;

            // The shape's area is compared with the area of its bounding box. Example: a 10 x 8 ft
            // rectangle has rectArea 80 and shoelace area 80, a difference of 0 percent, so it
            // passes. A difference above 2 percent fails.
            double minX = vertices.Min(p => p.X), maxX = vertices.Max(p => p.X);
            double minY = vertices.Min(p => p.Y), maxY = vertices.Max(p => p.Y);
            double rectArea = (maxX - minX) * (maxY - minY);
            if (rectArea <= 0)
                return false;

            // The absolute value is taken because the shoelace sign depends on whether the loop
            // runs clockwise or counter-clockwise.
            double polyArea = Math.Abs(ComputePolygonArea(vertices));
            if (Math.Abs(polyArea - rectArea) / rectArea > 0.02)
                return false;

            return true;
        }

        /// <summary>
        /// Repeatedly joins each line with the next one, wrapping around, whenever the two touch
        /// end to start and point the same way. It returns the shortened list and leaves the input
        /// list untouched.
        /// </summary>
        private static List<Line> MergeCollinearBoundaryLines(List<Line> lines)
        {
            if (lines == null || lines.Count == 0)
                return new List<Line>();

            var result = new List<Line>(lines);
            bool changed = true;
            // After each merge the scan starts again from the end. This repeats until a full pass
            // finds nothing to merge or only one line is left.
            while (changed && result.Count > 1)
            {
                changed = false;
                for (int i = result.Count - 1; i >= 0; i--)
                {
                    // The modulo lets the last line merge with the first one, so a side split
                    // across the loop's start point is still joined.
                    int j = (i + 1) % result.Count;
                    Line merged;
                    if (TryMergeCollinearLines(result[i], result[j], out merged))
                    {
                        result[i] = merged;
                        result.RemoveAt(j);
                        changed = true;
                        // The break is needed because RemoveAt changes the indices, so the current
                        // pass cannot safely continue.
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Merges only when first's end meets second's start within 0.0001 ft and the directions
        /// agree within about 2.6 degrees. The merged line runs from first's start to second's end.
        /// </summary>
        private static bool TryMergeCollinearLines(Line first, Line second, out Line merged)
        {
            merged = null;
            XYZ p0 = first.GetEndPoint(1);
            XYZ p1 = second.GetEndPoint(0);
            // Touching end to start, rather than end to end, relies on the boundary segments being
            // chained in loop order.
            if (!p0.IsAlmostEqualTo(p1, 0.0001))
                return false;

            XYZ dir1 = Get2DDirection(first);
            XYZ dir2 = Get2DDirection(second);
            if (dir1 == null || dir2 == null) return false;
            // Lines that reverse direction (a dot product near -1) are not merged, so a spike that
            // goes out and back stays as two lines.
            if (dir1.DotProduct(dir2) < 0.999)
                return false;

            merged = Line.CreateBound(first.GetEndPoint(0), second.GetEndPoint(1));
            return true;
        }

        /// <summary>
        /// Succeeds only if the plan direction lies within about 11.5 degrees of the X or Y axis.
        /// isHorizontal is true for the X case.
        /// </summary>
        private static bool TryGetAxisAlignedDirection(Line line, out bool isHorizontal)
        {
            isHorizontal = false;
            XYZ d = Get2DDirection(line);
            if (d == null) return false;
            // The X test comes first, so for a unit vector, where both components cannot exceed
            // 0.98, the horizontal flag is unambiguous.
            bool isX = Math.Abs(d.X) > 0.98;
            bool isY = Math.Abs(d.Y) > 0.98;
            if (!isX && !isY) return false;
            isHorizontal = isX;
            return true;
        }

        /// <summary>
        /// Uses the absolute dot product, so lines running in opposite directions along the same
        /// axis still count as parallel.
        /// </summary>
        private static bool AreRoughlyParallel(Line a, Line b)
        {
            XYZ da = Get2DDirection(a);
            XYZ db = Get2DDirection(b);
            if (da == null || db == null) return false;
            // The 0.98 limit allows an angle of about 11.5 degrees between the two lines.
            return Math.Abs(da.DotProduct(db)) > 0.98;
        }

        /// <summary>
        /// Returns the unit direction of the line in the XY plane, ignoring Z.
        /// </summary>
        private static XYZ Get2DDirection(Line line)
        {
            if (line == null) return null;
            XYZ d = line.GetEndPoint(1) - line.GetEndPoint(0);
            d = new XYZ(d.X, d.Y, 0);
            // Returns null for a line shorter than 1e-6 ft in plan, such as a purely vertical
            // line, so that callers can reject it.
            if (d.GetLength() < 1e-6) return null;
            return d.Normalize();
        }

        /// <summary>
        /// Takes the start point of each line as a vertex. This relies on the lines forming a
        /// chained loop in order, and it flattens the points to Z = 0.
        /// </summary>
        private static List<XYZ> GetOrderedLoopVertices(List<Line> lines)
        {
            if (lines == null || lines.Count == 0) return null;
            var result = new List<XYZ>();
            foreach (Line l in lines)
                result.Add(new XYZ(l.GetEndPoint(0).X, l.GetEndPoint(0).Y, 0));
            return result;
        }

        /// <summary>
        /// Shoelace formula. The result is positive for a counter-clockwise vertex order and
        /// negative for clockwise; it is 0 for fewer than three points.
        /// </summary>
        private static double ComputePolygonArea(IList<XYZ> vertices)
        {
            if (vertices == null || vertices.Count < 3)
                return 0.0;
            double area = 0.0;
            int n = vertices.Count;
            for (int i = 0; i < n; i++)
            {
                XYZ p1 = vertices[i];
                XYZ p2 = vertices[(i + 1) % n];
                // Example: the square (0,0), (2,0), (2,2), (0,2) gives terms 0 + 4 + 4 + 0 = 8,
                // and half of that is an area of 4.
                area += (p1.X * p2.Y - p2.X * p1.Y);
            }
            return area * 0.5;
        }

        /// <summary>
        /// Sums the lengths of the curves in one loop and skips null curves. A null loop gives 0,
        /// so such a loop never wins the longest-loop choice.
        /// </summary>
        private static double GetLoopPerimeter(IList<BoundarySegment> loop)
        {
            double length = 0;
            if (loop == null) return length;
            foreach (var segment in loop)
            {
                var c = segment.GetCurve();
                if (c != null) length += c.Length;
            }
            return length;
        }

        /// <summary>
        /// Build a ReferenceArray of short detail lines along markerDirection, one per
        /// position. Each returned Reference can anchor a dimension.
        /// </summary>
        private static ReferenceArray BuildMarkerReferenceArray(Document doc, View view,
            List<XYZ> positions, XYZ markerDirection)
        {
            // A dimension needs at least two references, so a shorter list is rejected before any
            // detail line is created.
            if (positions == null || positions.Count < 2) return null;

            var refs = new ReferenceArray();

            foreach (var pos in positions)
            {
                // Each marker is a 0.3 ft detail line centered on its position. It is built along
                // markerDirection, which is perpendicular to the measured direction.
                XYZ start = pos + markerDirection * 0.15;
                XYZ end = pos - markerDirection * 0.15;
                Line markerCurve = Line.CreateBound(start, end);

                // A marker whose curve or reference cannot be read is skipped, so the array may
                // hold fewer references than positions. The caller checks the size.
                DetailCurve detail = doc.Create.NewDetailCurve(view, markerCurve) as DetailCurve;
                if (detail != null && detail.GeometryCurve != null && detail.GeometryCurve.Reference != null)
                {
                    refs.Append(detail.GeometryCurve.Reference);
                }
            }

            return refs;
        }
    }
}
