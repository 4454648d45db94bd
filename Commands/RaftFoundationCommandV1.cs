/*
 * Draws a raft foundation as 2D annotation in the active section view: a filled region plus
 * matching detail lines beneath the ground-floor extent. Execute checks the view, gets the
 * ground-floor interval along the view's right direction from SectionEnhancementCommand, widens
 * it, and picks either a plain slab rectangle or a slab with downstand edge beams whose inner
 * faces are chamfered. All geometry is worked out in view-plane coordinates (U along
 * RightDirection, V along UpDirection) and turned into model points by MakePoint. One manual
 * transaction finds or duplicates the filled region type, gives it a pattern, and creates the
 * region and its outline. Each return path inside Execute writes the collected key=value audit
 * lines to a temp file, replacing the previous run's file.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands
{
    /// <summary>
    /// Manual transaction mode means Revit opens no transaction for the command, so Execute must
    /// open and commit its own before it creates any element.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class RaftFoundationCommandV1 : IExternalCommand
    {
        /// <summary>
        /// Existing filled region types named RaftTypeName or RaftMarkName (case-insensitive) are
        /// reused, and a duplicated type gets RaftTypeName; RaftMarkName also keeps such types from
        /// being picked as the source to duplicate.
        /// </summary>
        private const string RaftTypeName = "GALROLIA_RAFT_FND_V1";
        private const string RaftMarkName = "AI_RAFT_FND_V1";
        private const string RaftCommentName = "GALROLIA_RAFT_FOUNDATION_V1";
        private const string RaftMarkLegacyName = "AI_RAFT_FOUNDATION_V1";
        /// <summary>
        /// The dimensions below are in millimetres and go through Mm to become Revit internal feet
        /// before they are used in any geometry.
        /// </summary>
        private const double OverhangMm = 150.0;
        private const double SingleBayMaxMm = 600.0;
        private const double AnchorSpanMm = 450.0;
        private const double RimInsetMm = 150.0;
        private const double StripThicknessMm = 250.0;
        private const double MinSpanMm = 100.0;

        /// <summary>
        /// Returns Failed for a non-section view, an unresolved or too-small extent, no usable
        /// filled region type, no region created or any exception, Cancelled on a Revit cancel, and
        /// Succeeded only when at least one filled region was created.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            Document doc = RevitCommandUtils.GetUidoc(commandData).Document;
            View view = doc.ActiveView;
            StringBuilder audit = new StringBuilder();
            audit.AppendLine("RAFT FOUNDATION MANUAL AUDIT");
            audit.AppendLine("----------------------------");
            audit.AppendLine("ActiveViewId=" + (view == null ? "0" : GalroLiaElementIdCompat.GetValue(view.Id).ToString()));
            audit.AppendLine("ActiveViewName=" + (view == null ? "" : (view.Name ?? "")));
            audit.AppendLine("ActiveViewType=" + (view == null ? "" : view.ViewType.ToString()));
            audit.AppendLine("ExecutionMethod=AutomaticGroundFloorExtent");
            audit.AppendLine("OldPickPointPathStillReached=no");

            // Both checks are needed because elevations and detail views are also ViewSection
            // instances but carry a different ViewType.
            var section = view as ViewSection;
            if (section == null || view.ViewType != ViewType.Section)
            {
                audit.AppendLine("FailureStage=ViewValidation");
                audit.AppendLine("Result=Failed");
                WriteAudit(audit);
                GalroLiaUi.ShowFailure("Raft Foundation", "Open a section view and run this command again.");
                return Result.Failed;
            }

            try
            {
                ViewSection vs = view as ViewSection;
                audit.AppendLine("AutomaticResolverCalled=yes");
                double minU;
                double maxU;
                string evidence;
                // minU and maxU come back as U coordinates in feet, since the audit line below
                // multiplies their difference by 304.8 to report millimetres.
                if (!SectionEnhancementCommand.TryResolveGroundFloorUIntervalForSection(doc, vs, out minU, out maxU, out evidence))
                {
                    audit.AppendLine("GroundFloorResolved=no");
                    if (!string.IsNullOrEmpty(evidence))
                        audit.AppendLine(evidence.TrimEnd());
                    audit.AppendLine("FailureStage=ExtentResolve");
                    audit.AppendLine("DrawingEngineReached=no");
                    audit.AppendLine("Result=Failed");
                    WriteAudit(audit);
                    GalroLiaUi.ShowFailure("Raft Foundation", "GalroLia could not resolve a reliable raft extent in this section.");
                    return Result.Failed;
                }

                // The evidence text is logged on success as well, so the audit shows what the
                // resolver based the interval on.
                if (!string.IsNullOrEmpty(evidence))
                    audit.AppendLine(evidence.TrimEnd());

                audit.AppendLine("GroundFloorResolved=yes");
                audit.AppendLine("ResolvedMinU=" + minU.ToString("0.####"));
                audit.AppendLine("ResolvedMaxU=" + maxU.ToString("0.####"));
                audit.AppendLine("ResolvedSpanMm=" + ((maxU - minU) * 304.8).ToString("0.#"));

                XYZ r = view.RightDirection.Normalize();
                XYZ u = view.UpDirection.Normalize();
                XYZ origin = view.Origin;
                // Projects the model origin (0,0,0) onto the view's up direction, so the raft top
                // sits at model elevation zero. For example, with the view origin at Z = 10 ft and
                // UpDirection +Z this gives V = -10.
                double uBottom = VCoordinateOf(view);

                // A NaN bound makes the subtraction comparison false, so NaN and infinity are
                // tested separately or they would slip through. The minimum is 100 mm, about 0.328
                // ft.
                if (maxU - minU < Mm(MinSpanMm) || double.IsNaN(minU) || double.IsNaN(maxU) || double.IsInfinity(minU) || double.IsInfinity(maxU))
                {
                    audit.AppendLine("FailureStage=SpanValidation");
                    audit.AppendLine("DrawingEngineReached=no");
                    audit.AppendLine("Result=Failed");
                    WriteAudit(audit);
                    GalroLiaUi.ShowFailure("Raft Foundation", "GalroLia could not resolve a reliable raft extent in this section.");
                    return Result.Failed;
                }

                // Worked example with a 5000 mm interval: the raft runs from 150 mm left of minU
                // to 150 mm right of maxU (5300 mm), its slab underside is 150 mm below the top
                // and the edge beams reach 450 mm below it.
                double rimOffset = Mm(OverhangMm);
                double uLeft = minU - rimOffset;
                double uRight = maxU + rimOffset;
                double vTop = uBottom - Mm(RimInsetMm);
                double vBottom = uBottom - Mm(AnchorSpanMm);
                // Despite the Mm suffix these widths and insets are in feet, as every term went
                // through Mm.
                double raftWidthMm = uRight - uLeft;
                double stripInsetMm = Mm(SingleBayMaxMm);
                // Normally each edge beam is 600 mm wide at its base. Below 1450 mm of raft width
                // the inset shrinks so that exactly 250 mm stays between the beams: a 1300 mm raft
                // gives (1300 - 250) / 2 = 525 mm.
                if (raftWidthMm < 2.0 * Mm(SingleBayMaxMm) + Mm(StripThicknessMm))
                    stripInsetMm = (raftWidthMm - Mm(StripThicknessMm)) * 0.5;

                bool useStripCore = false;
                // The beams are drawn only if each is at least 80 mm wide, which needs a raft of
                // at least 410 mm. A 100 mm interval (400 mm raft) gives a 75 mm inset and falls
                // back to the plain slab, while a 200 mm interval gives 125 mm and keeps the
                // beams.
                if (stripInsetMm >= Mm(80.0))
                    useStripCore = true;

                double coreLeft = 0.0;
                double coreRight = 0.0;
                double coreBottom = uLeft + stripInsetMm;
                double coreTopU = uRight - stripInsetMm;
                double minStripU = Mm(1.0);
                // Turns the beam layout off when the gap between the two beams would be 1 mm or
                // less.
                if (useStripCore && coreTopU <= coreBottom + minStripU)
                    useStripCore = false;
                if (useStripCore)
                {
                    coreLeft = uLeft + stripInsetMm;
                    coreRight = uRight - stripInsetMm;
                }

                // Counts created filled regions; detail lines do not count toward success.
                int drawn = 0;
                audit.AppendLine("TransactionStarted=yes");
                audit.AppendLine("DrawingEngineReached=yes");
                // If anything inside throws before Commit, disposing the started transaction rolls
                // it back, so no partial raft stays in the model.
                using (var t = new Transaction(doc, "GALROLIA Raft Foundation V1"))
                {
                    t.Start();
                    // The failures preprocessor is attached right after Start so it handles
                    // warnings raised by every element created in this transaction.
                    GalroLiaFailuresPreprocessor.AttachTo(t);

                    // Type lookup, duplication and pattern changes all happen inside this
                    // transaction because they modify the document.
                    FilledRegionType frt = GetOrCreateFilledRegionType(doc);
                    if (frt == null)
                    {
                        t.RollBack();
                        audit.AppendLine("FailureStage=FilledRegionType");
                        audit.AppendLine("FilledRegionCreated=no");
                        audit.AppendLine("Result=Failed");
                        WriteAudit(audit);
                        GalroLiaUi.ShowFailure("Raft Foundation", "No FilledRegionType available in this project.");
                        return Result.Failed;
                    }

                    ElementId filledRegionTypeId = frt.Id;
                    if (useStripCore)
                    {
                        // The argument order puts the outer top at uBottom (elevation zero), the
                        // chamfered top of the gap at vTop and the beam bottoms at vBottom, giving
                        // one notched loop rather than a loop with an inner hole.
                        CurveLoop outerWithHole = CreatePerimeterLoopWithRect(origin, r, u, uLeft, uRight, coreLeft, coreRight, uBottom, vTop, vBottom);
                        if (CreateFilledRegionFromCurveLoop(doc, view, filledRegionTypeId, outerWithHole))
                            drawn++;
                        // The outline is drawn even if the filled region failed, so the lines can
                        // exist without a counted region.
                        DrawThickenedOutline(doc, view, origin, r, u, uLeft, uRight, coreLeft, coreRight, uBottom, vTop, vBottom);
                    }
                    else
                    {
                        // The plain slab spans from vTop up to uBottom, which is 150 mm thick with
                        // no beams.
                        if (DrawRectFilledGroup(doc, view, filledRegionTypeId, origin, r, u, uLeft, uRight, vTop, uBottom))
                            drawn++;
                        DrawRectPerimeterOnly(doc, view, origin, r, u, uLeft, uRight, vTop, uBottom);
                    }

                    // Commit runs even when drawn is zero, so detail lines and a newly duplicated
                    // type stay in the model despite the Failed result.
                    t.Commit();
                }

                audit.AppendLine("FilledRegionCreated=" + (drawn > 0 ? "yes" : "no"));
                audit.AppendLine("Result=" + (drawn > 0 ? "Succeeded" : "Failed"));
                WriteAudit(audit);
                if (drawn <= 0)
                {
                    GalroLiaUi.ShowFailure("Raft Foundation", "GalroLia could not create raft graphics in this section.");
                    return Result.Failed;
                }

                GalroLiaUi.ShowTransient("Raft foundation complete");
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                audit.AppendLine("Result=Cancelled");
                WriteAudit(audit);
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                // message is handed back to Revit, which shows it for a failed external command;
                // the same text is logged and shown in the plugin's own failure dialog.
                message = ex.Message;
                audit.AppendLine("ExceptionType=" + ex.GetType().Name);
                audit.AppendLine("ExceptionMessage=" + ex.Message);
                audit.AppendLine("Result=Failed");
                WriteAudit(audit);
                GalroLiaUi.ShowFailure("Raft Foundation", ex.Message);
                return Result.Failed;
            }
        }

        /// <summary>
        /// Writes to RevitAIPlugin\GalroLiaRaftFoundationManualAudit.txt under the user's temp
        /// folder, replacing any earlier content; IO errors are swallowed so logging can never fail
        /// the command.
        /// </summary>
        private static void WriteAudit(StringBuilder sb)
        {
            try
            {
                string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "RevitAIPlugin");
                if (!System.IO.Directory.Exists(dir))
                    System.IO.Directory.CreateDirectory(dir);
                System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "GalroLiaRaftFoundationManualAudit.txt"), sb != null ? sb.ToString() : "");
            }
            catch { }
        }

        /// <summary>
        /// Gives the signed distance of a point from the view origin along the normalized right
        /// direction, which is the U convention used for minU and maxU.
        /// </summary>
        private static double UCoordinateOf(View view, XYZ point)
        {
            return (point - view.Origin).DotProduct(view.RightDirection.Normalize());
        }

        private static double VCoordinateOf(View view, XYZ point)
        {
            return (point - view.Origin).DotProduct(view.UpDirection.Normalize());
        }

        /// <summary>
        /// V coordinate of the model origin, used as the elevation-zero line of the raft.
        /// </summary>
        private static double VCoordinateOf(View view)
        {
            return VCoordinateOf(view, new XYZ(0.0, 0.0, 0.0));
        }

        /// <summary>
        /// Maps view-plane (U, V) back to a model point on the view plane. The offsets are in feet
        /// even though the parameters say mm, because every caller passes Mm-converted values.
        /// </summary>
        private static XYZ MakePoint(XYZ origin, XYZ r, XYZ u, double uMm, double vMm)
        {
            return origin + r * uMm + u * vMm;
        }

        /// <summary>
        /// Builds a clockwise-ordered closed rectangle (top-left, top-right, bottom-right,
        /// bottom-left) and creates one filled region from it; returns false if creation failed.
        /// </summary>
        private static bool DrawRectFilledGroup(Document doc, View view, ElementId filledRegionTypeId, XYZ origin, XYZ r, XYZ u, double uLeft, double uRight, double vTop, double vBottom)
        {
            XYZ tl = MakePoint(origin, r, u, uLeft, vTop);
            XYZ tr = MakePoint(origin, r, u, uRight, vTop);
            XYZ br = MakePoint(origin, r, u, uRight, vBottom);
            XYZ bl = MakePoint(origin, r, u, uLeft, vBottom);

            CurveLoop loop = new CurveLoop();
            loop.Append(Line.CreateBound(tl, tr));
            loop.Append(Line.CreateBound(tr, br));
            loop.Append(Line.CreateBound(br, bl));
            loop.Append(Line.CreateBound(bl, tl));
            return CreateFilledRegionFromCurveLoop(doc, view, filledRegionTypeId, loop);
        }

        /// <summary>
        /// Traces the raft outline clockwise: across the top, down the right side, in along the
        /// bottom to the right beam's inner foot, up the chamfer, across the top of the gap, down
        /// the left chamfer and back out to the left side.
        /// </summary>
        private static CurveLoop CreatePerimeterLoopWithRect(XYZ origin, XYZ r, XYZ u,
            double outerLeft, double outerRight, double holeLeft, double holeRight,
            double outerTopV, double holeTopV, double outerBottomV)
        {
            XYZ Pt(double uMm, double vMm) { return MakePoint(origin, r, u, uMm, vMm); }

            double holeRightU;
            double holeLeftU;
            // The chamfer depth is holeTopV minus outerBottomV, here 300 mm, so each inner beam
            // face slopes inward by 300 mm horizontally over 300 mm of height (45 degrees).
            ChamferedSpan(holeLeft, holeRight, outerBottomV, holeTopV, out holeRightU, out holeLeftU);

            XYZ outerTopLeft = Pt(outerLeft, outerTopV);
            XYZ outerTopRight = Pt(outerRight, outerTopV);
            XYZ outerBottomRight = Pt(outerRight, outerBottomV);
            // holeRight and holeLeft are the beam inner edges at the beam bottoms, while
            // holeRightU and holeLeftU are the chamfered positions at the slab underside.
            XYZ holeBottomRight = Pt(holeRight, outerBottomV);
            XYZ holeTopRight = Pt(holeRightU, holeTopV);
            XYZ holeTopLeft = Pt(holeLeftU, holeTopV);
            XYZ holeBottomLeft = Pt(holeLeft, outerBottomV);
            XYZ outerBottomLeft = Pt(outerLeft, outerBottomV);

            CurveLoop loop = new CurveLoop();
            loop.Append(Line.CreateBound(outerTopLeft, outerTopRight));
            loop.Append(Line.CreateBound(outerTopRight, outerBottomRight));
            loop.Append(Line.CreateBound(outerBottomRight, holeBottomRight));
            loop.Append(Line.CreateBound(holeBottomRight, holeTopRight));
            // Degenerate (zero-length) edges are not allowed in a curve loop.
            if (Math.Abs(holeRightU - holeLeftU) > 1e-5)
                loop.Append(Line.CreateBound(holeTopRight, holeTopLeft));
            loop.Append(Line.CreateBound(holeTopLeft, holeBottomLeft));
            loop.Append(Line.CreateBound(holeBottomLeft, outerBottomLeft));
            loop.Append(Line.CreateBound(outerBottomLeft, outerTopLeft));
            return loop;
        }

        /// <summary>
        /// Moves each end of the span inward by the vertical depth. If the two ends would cross,
        /// both collapse to the midpoint so the gap becomes a triangle. Example: a 250 mm gap with
        /// 300 mm depth gives left+300 beyond right-300, so both become the centre of the gap.
        /// </summary>
        private static void ChamferedSpan(double left, double right, double bottomV, double topV, out double rightU, out double leftU)
        {
            double depth = topV - bottomV;
            double chamferedRight = right - depth;
            double chamferedLeft = left + depth;
            if (chamferedLeft <= chamferedRight)
            {
                rightU = chamferedRight;
                leftU = chamferedLeft;
                return;
            }
            double mid = (left + right) * 0.5;
            rightU = mid;
            leftU = mid;
        }

        /// <summary>
        /// Draws the same notched outline as CreatePerimeterLoopWithRect using detail lines, so it
        /// must stay in step with that method's point order and chamfer rule.
        /// </summary>
        private static void DrawThickenedOutline(Document doc, View view, XYZ origin, XYZ r, XYZ u,
            double uLeft, double uRight, double core0, double core1, double uBottom, double vTop, double vBottom)
        {
            double holeRightU;
            double holeLeftU;
            ChamferedSpan(core0, core1, vBottom, vTop, out holeRightU, out holeLeftU);

            XYZ Pt(double uMm, double vMm) { return MakePoint(origin, r, u, uMm, vMm); }
            XYZ outerTopLeft = Pt(uLeft, uBottom);
            XYZ outerTopRight = Pt(uRight, uBottom);
            XYZ outerBottomRight = Pt(uRight, vBottom);
            XYZ holeBottomRight = Pt(core1, vBottom);
            XYZ holeTopRight = Pt(holeRightU, vTop);
            XYZ holeTopLeft = Pt(holeLeftU, vTop);
            XYZ holeBottomLeft = Pt(core0, vBottom);
            XYZ outerBottomLeft = Pt(uLeft, vBottom);

            // When the chamfer collapsed to a point, holeTopLeft equals holeTopRight, so one of
            // them is dropped to avoid a zero-length edge between identical corners.
            if (Math.Abs(holeRightU - holeLeftU) > 1e-5)
            {
                DrawClosedOutline(doc, view, new XYZ[] { outerTopLeft, outerTopRight, outerBottomRight, holeBottomRight, holeTopRight, holeTopLeft, holeBottomLeft, outerBottomLeft });
                return;
            }
            DrawClosedOutline(doc, view, new XYZ[] { outerTopLeft, outerTopRight, outerBottomRight, holeBottomRight, holeTopRight, holeBottomLeft, outerBottomLeft });
        }

        /// <summary>
        /// Any exception from creation is turned into a false result. Failure to set the line style
        /// is ignored, so a region still counts as created with its default border.
        /// </summary>
        private static bool CreateFilledRegionFromCurveLoop(Document doc, View view, ElementId filledRegionTypeId, CurveLoop loop)
        {
            List<CurveLoop> loops = new List<CurveLoop> { loop };
            try
            {
                FilledRegion region = FilledRegion.Create(doc, filledRegionTypeId, view.Id, loops);
                if (region == null)
                    return false;
                SetRaftComment(region, RaftCommentName);
                ElementId lineStyleId = PickFilledRegionLineStyleId(doc);
                // The style is checked against the filled-region rules again because
                // PickFilledRegionLineStyleId can fall back to a style outside the valid set.
                if (lineStyleId != null && lineStyleId != ElementId.InvalidElementId && FilledRegion.IsValidLineStyleIdForFilledRegion(doc, lineStyleId))
                {
                    try { region.SetLineStyleId(lineStyleId); } catch { }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Joins each corner to the next and the last back to the first. Fewer than two corners
        /// draws nothing. An exception stops the remaining edges, while edges already created stay
        /// in the transaction.
        /// </summary>
        private static void DrawClosedOutline(Document doc, View view, params XYZ[] corners)
        {
            if (corners == null || corners.Length < 2)
                return;
            try
            {
                ElementId lineTypeId = PickFilledRegionLineStyleId(doc);
                GraphicsStyle gs = lineTypeId != null && lineTypeId != ElementId.InvalidElementId
                    ? doc.GetElement(lineTypeId) as GraphicsStyle
                    : null;
                int n = corners.Length;
                // Each edge is styled separately; a style that cannot be applied leaves that line
                // with the default style instead of stopping the loop.
                for (int i = 0; i < n; i++)
                {
                    XYZ a = corners[i];
                    XYZ b = corners[(i + 1) % n];
                    DetailCurve dc = doc.Create.NewDetailCurve(view, Line.CreateBound(a, b));
                    if (gs != null && dc != null)
                    {
                        try { dc.LineStyle = gs; } catch { }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Plain four-edge border for the slab-only case, using the same corners and style choice
        /// as DrawRectFilledGroup.
        /// </summary>
        private static void DrawRectPerimeterOnly(Document doc, View view, XYZ origin, XYZ r, XYZ u, double uLeft, double uRight, double vTop, double vBottom)
        {
            XYZ p0 = MakePoint(origin, r, u, uLeft, vTop);
            XYZ p1 = MakePoint(origin, r, u, uRight, vTop);
            XYZ p2 = MakePoint(origin, r, u, uRight, vBottom);
            XYZ p3 = MakePoint(origin, r, u, uLeft, vBottom);
            try
            {
                DetailCurve dc0 = doc.Create.NewDetailCurve(view, Line.CreateBound(p0, p1));
                DetailCurve dc1 = doc.Create.NewDetailCurve(view, Line.CreateBound(p1, p2));
                DetailCurve dc2 = doc.Create.NewDetailCurve(view, Line.CreateBound(p2, p3));
                DetailCurve dc3 = doc.Create.NewDetailCurve(view, Line.CreateBound(p3, p0));
                ElementId pickedLineTypeId = PickFilledRegionLineStyleId(doc);
                GraphicsStyle gs = pickedLineTypeId != null && pickedLineTypeId != ElementId.InvalidElementId
                    ? doc.GetElement(pickedLineTypeId) as GraphicsStyle
                    : null;
                if (gs != null)
                {
                    DetailCurve[] c = { dc0, dc1, dc2, dc3 };
                    foreach (var e in c)
                        if (e != null)
                            try { e.LineStyle = gs; } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Picks from the styles Revit allows for filled region borders, in this order: the exact
        /// name Medium Lines, then the first name containing Medium, then the first valid id. It
        /// falls back to a wider search only when the valid set is null or empty.
        /// </summary>
        private static ElementId PickFilledRegionLineStyleId(Document doc)
        {
            ICollection<ElementId> validIds = FilledRegion.GetValidLineStyleIdsForFilledRegion(doc);
            if (validIds != null && validIds.Count > 0)
            {
                // Prefer Medium Lines from the valid set.
                ElementId preferred = ElementId.InvalidElementId;
                foreach (ElementId id in validIds)
                {
                    if (id == null || id == ElementId.InvalidElementId)
                        continue;
                    GraphicsStyle gs = doc.GetElement(id) as GraphicsStyle;
                    if (gs == null)
                        continue;
                    string n = gs.Name ?? string.Empty;
                    if (string.Equals(n, "Medium Lines", StringComparison.OrdinalIgnoreCase))
                        return id;
                    // Only the first partial match is kept, so a later exact Medium Lines match
                    // still wins through the early return above.
                    if (preferred == ElementId.InvalidElementId && n.IndexOf("Medium", StringComparison.OrdinalIgnoreCase) >= 0)
                        preferred = id;
                }
                if (preferred != ElementId.InvalidElementId)
                    return preferred;
                foreach (ElementId id in validIds)
                    if (id != null && id != ElementId.InvalidElementId)
                        return id;
            }
            return PickKeynoteStyleLineStylePreferred(doc);
        }

        /// <summary>
        /// Looks only at graphics styles whose category name contains Line and uses the same name
        /// ranking. It returns InvalidElementId when none exist, which callers check before use.
        /// </summary>
        private static ElementId PickKeynoteStyleLineStylePreferred(Document doc)
        {
            var styles = new FilteredElementCollector(doc)
                .OfClass(typeof(GraphicsStyle))
                .Cast<GraphicsStyle>()
                .Where(x => x != null && x.Category != null && (x.Category.Name ?? string.Empty).IndexOf("Line", StringComparison.OrdinalIgnoreCase) >= 0)
                .ToList();
            foreach (GraphicsStyle gs in styles)
                if (string.Equals(gs.Name ?? string.Empty, "Medium Lines", StringComparison.OrdinalIgnoreCase))
                    return gs.Id;
            foreach (GraphicsStyle gs in styles)
                if ((gs.Name ?? string.Empty).IndexOf("Medium", StringComparison.OrdinalIgnoreCase) >= 0)
                    return gs.Id;
            GraphicsStyle fallback = styles.FirstOrDefault();
            return fallback != null ? fallback.Id : ElementId.InvalidElementId;
        }

        /// <summary>
        /// Prefers the first filled region type whose name has none of the raft, pad or strip
        /// marker strings, so it does not copy another foundation command's type. If every type is
        /// marked, it takes the first type of any name, and it returns null only when the project
        /// has no filled region types.
        /// </summary>
        private static FilledRegionType PickSlabStyleFilledRegionType(Document doc)
        {
            return new FilteredElementCollector(doc).OfClass(typeof(FilledRegionType)).Cast<FilledRegionType>()
                .FirstOrDefault(frt =>
                {
                    string name = frt.Name ?? string.Empty;
                    return name.IndexOf(RaftMarkName, StringComparison.OrdinalIgnoreCase) < 0
                        && name.IndexOf("AI_PAD_FND_V1_", StringComparison.OrdinalIgnoreCase) < 0
                        && name.IndexOf("AI_STRIP_FND_V2_", StringComparison.OrdinalIgnoreCase) < 0
                        && name.IndexOf("AI_STRIP_FOUNDATION", StringComparison.OrdinalIgnoreCase) < 0;
                })
                ?? new FilteredElementCollector(doc).OfClass(typeof(FilledRegionType)).Cast<FilledRegionType>().FirstOrDefault();
        }

        /// <summary>
        /// A matching existing type is reused but still gets its pattern reapplied on every run.
        /// </summary>
        private static FilledRegionType GetOrCreateFilledRegionType(Document doc)
        {
            foreach (FilledRegionType frt in new FilteredElementCollector(doc).OfClass(typeof(FilledRegionType)).Cast<FilledRegionType>())
            {
                if (frt.Name != null &&
                    (string.Equals(frt.Name, RaftTypeName, StringComparison.OrdinalIgnoreCase)
                     || string.Equals(frt.Name, RaftMarkName, StringComparison.OrdinalIgnoreCase)))
                {
                    ApplyRaftTypeParameters(doc, frt);
                    return frt;
                }
            }

            FilledRegionType slabStyle = PickSlabStyleFilledRegionType(doc);
            if (slabStyle == null)
                return null;

            // Duplicate is reached only when no type with this name (case-insensitive) was found
            // above.
            FilledRegionType duplicated = slabStyle.Duplicate(RaftTypeName) as FilledRegionType;
            if (duplicated == null)
            {
                // If duplication yields no FilledRegionType, the pattern change is applied to the
                // source type itself, so that existing type is modified.
                ApplyRaftTypeParameters(doc, slabStyle);
                return slabStyle;
            }
            ApplyRaftTypeParameters(doc, duplicated);
            return duplicated;
        }

        /// <summary>
        /// Accepts only drafting-target patterns whose names contain Conc (which already covers
        /// Concrete and AR-CONC) or Masonry; a pattern whose definition cannot be read counts as no
        /// match.
        /// </summary>
        private static bool IsConcreteLikeFilledPattern(FillPatternElement fpe)
        {
            if (fpe == null)
                return false;
            try
            {
                if (fpe.GetFillPattern().Target != FillPatternTarget.Drafting)
                    return false;
            }
            catch { return false; }
            string n = fpe.Name ?? string.Empty;
            return n.IndexOf("Concrete", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("Conc", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("AR-CONC", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("Masonry", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Sets only the foreground pattern, using the first concrete-like pattern in collector
        /// order or else a solid fill. When neither exists the type keeps its current pattern, and
        /// errors from setting it are ignored.
        /// </summary>
        private static void ApplyRaftTypeParameters(Document doc, FilledRegionType frt)
        {
            if (frt == null)
                return;
            FillPatternElement concreteFpe = new FilteredElementCollector(doc)
                .OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>()
                .FirstOrDefault(x => IsConcreteLikeFilledPattern(x));
            if (concreteFpe != null)
            {
                try { frt.ForegroundPatternId = concreteFpe.Id; }
                catch { }
            }
            else
            {
                // Used only when no concrete-like drafting pattern exists.
                ElementId solidId = FindAnyDraftingSolidFillPatternId(doc);
                if (solidId != null && solidId != ElementId.InvalidElementId)
                    try { frt.ForegroundPatternId = solidId; }
                    catch { }
            }
        }

        /// <summary>
        /// Looks first for a drafting solid fill, then for a solid fill of any target; patterns
        /// whose definition cannot be read are skipped.
        /// </summary>
        private static ElementId FindAnyDraftingSolidFillPatternId(Document doc)
        {
            foreach (FillPatternElement fpe in new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>())
            {
                try
                {
                    FillPattern fp = fpe.GetFillPattern();
                    if (fp.Target == FillPatternTarget.Drafting && fp.IsSolidFill)
                        return fpe.Id;
                }
                catch { }
            }
            // The second pass accepts model-target solid fills as well.
            foreach (FillPatternElement fpe in new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>())
            {
                try
                {
                    if (fpe.GetFillPattern().IsSolidFill)
                        return fpe.Id;
                }
                catch { }
            }
            return ElementId.InvalidElementId;
        }

        /// <summary>
        /// Writes the text into the instance Comments parameter when the element has one that is
        /// writable; otherwise nothing is written and no error is raised.
        /// </summary>
        private static void SetRaftComment(Element el, string text)
        {
            if (el == null)
                return;
            try
            {
                Parameter p = el.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                if (p != null && !p.IsReadOnly)
                    p.Set(text);
            }
            catch { }
        }

        /// <summary>
        /// Converts millimetres to Revit internal feet: 304.8 mm per foot, so 150 mm is about 0.492
        /// ft.
        /// </summary>
        private static double Mm(double v) { return v / 304.8; }
    }
}
