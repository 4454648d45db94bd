/*
 * Provides plan-geometry helpers and diagnostic writers for the V5 full-stack dimension command.
 * The geometry helpers read wall location lines and bounding boxes, reduce points and directions
 * to the XY plane, test Z and station intervals for overlap, and build or shift bound dimension
 * lines along a station axis offset outward. The diagnostic writers add text sections to a shared
 * StringBuilder and rewrite the whole buffer to a file on every flush, so later sections keep the
 * earlier ones. A separate summary report goes to a fixed file in the temp folder.
 * EnsureCurtainAuthoritativeStationsV5 is called on curtain candidates before their authoritative
 * stations are read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV5 : IExternalCommand
    {
        /// <summary>
        /// Outputs the element's vertical extent in internal units (feet). When no bounding box can
        /// be read at all, it falls back to 0 and 10.
        /// </summary>
        private static void GetElementZRangeV5(Element el, ViewPlan plan, out double zMin, out double zMax)
        {
            zMin = 0.0;
            zMax = 10.0;
            BoundingBoxXYZ bb = null;
            // A failing view-specific query is treated like a missing box, so the model-wide box
            // is tried next.
            try { bb = el.get_BoundingBox(plan); } catch { bb = null; }
            if (bb == null)
            {
                try { bb = el.get_BoundingBox(null); } catch { bb = null; }
            }
            if (bb != null && bb.Min != null && bb.Max != null)
            {
                // Min and max are taken explicitly, so the outputs stay ordered whichever corner
                // the box reports as lower.
                zMin = Math.Min(bb.Min.Z, bb.Max.Z);
                zMax = Math.Max(bb.Min.Z, bb.Max.Z);
            }
        }

        /// <summary>
        /// Succeeds only for walls whose location is a straight Line. Arc walls, or walls without a
        /// location curve, return false with line left null.
        /// </summary>
        private static bool TryGetWallLocationLineV5(Wall wall, out Line line)
        {
            line = null;
            if (wall == null) return false;
            var loc = wall.Location as LocationCurve;
            if (loc == null) return false;
            line = loc.Curve as Line;
            return line != null;
        }

        /// <summary>
        /// Takes the direction from start to end, drops Z, and normalizes it. Example: ends (0,0,0)
        /// and (3,4,5) give (3,4,0), which becomes (0.6,0.8,0). Vertical or zero-length lines
        /// return false.
        /// </summary>
        private static bool TryGetWallPlanDirectionV5(Wall wall, out XYZ dir)
        {
            dir = null;
            Line line;
            if (!TryGetWallLocationLineV5(wall, out line))
                return false;

            var d = line.GetEndPoint(1) - line.GetEndPoint(0);
            d = new XYZ(d.X, d.Y, 0.0);
            if (d.GetLength() < 1e-9)
                return false;

            dir = d.Normalize();
            return true;
        }

        private static bool WallOverlapsPlanLevelV5(Wall wall, ViewPlan plan)
        {
            // Every uncertain case answers true (null inputs, no level, no box, any exception), so
            // the wall is kept rather than filtered out.
            if (wall == null || plan == null)
                return true;

            try
            {
                Level level = plan.GenLevel;
                if (level == null)
                    return true;

                double planLevelZ = level.Elevation;
                // The wall may miss the level by up to 2 ft on either side. Example: level at 10
                // ft and a wall box from 11.9 to 20 overlaps, because 11.9 <= 12; a box starting
                // at 12.5 does not.
                double tol = 2.0;

                BoundingBoxXYZ bb = wall.get_BoundingBox(plan);
                if (bb == null)
                    bb = wall.get_BoundingBox(null);
                if (bb == null || bb.Min == null || bb.Max == null)
                    return true;

                double zMin = bb.Min.Z;
                double zMax = bb.Max.Z;
                return zMin <= planLevelZ + tol && zMax >= planLevelZ - tol;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Endpoints may be given in either order. The tolerance widens both intervals, and
        /// touching ends count as overlap. Example: (5,2) against (6,8) with tol 0.5 gives 5 &gt;=
        /// 5.5, which is false; with tol 1 it gives 5 &gt;= 5, which is true.
        /// </summary>
        private static bool IntervalsOverlapV5(
            double a0, double a1,
            double b0, double b1,
            double tol)
        {
            double aMin = Math.Min(a0, a1);
            double aMax = Math.Max(a0, a1);
            double bMin = Math.Min(b0, b1);
            double bMax = Math.Max(b0, b1);
            return aMax >= bMin - tol && aMin <= bMax + tol;
        }

        private static XYZ FlattenV5(XYZ p)
        {
            if (p == null) return null;
            // Projects onto the Z = 0 plane. A null input yields null rather than throwing.
            return new XYZ(p.X, p.Y, 0);
        }

        /// <summary>
        /// Two references are equal when they name the same element and the same face, edge or
        /// reference plane of it.
        /// </summary>
        private static bool ReferencesEqual(Reference a, Reference b)
        {
            // A null on either side is never equal, even when both are null.
            if (a == null || b == null)
                return false;
            return ReferenceEquals(a, b) || a.EqualTo(b);
        }

        private static string StableRefV5(Document doc, Reference reference)
        {
            if (doc == null || reference == null)
                return null;
            // Returns null instead of throwing, so callers can use it as an optional key.
            try { return reference.ConvertToStableRepresentation(doc); }
            catch { return null; }
        }

        /// <summary>
        /// Reads the first and last entries only, so chainFaces must be non-empty and already
        /// ordered by station, or an index exception follows. The line sits in the XY plane, offset
        /// outwardOffset along outwardDirection.
        /// </summary>
        private static Line BuildStationDimensionLineV5(
            List<WallChainFaceV5> chainFaces,
            XYZ stationAxis,
            XYZ outwardDirection,
            double outwardOffset)
        {
            double startStation = chainFaces[0].Station;
            double endStation = chainFaces[chainFaces.Count - 1].Station;

            XYZ start0 = FlattenV5(chainFaces[0].Point);
            // Removes the first point's along-axis component, leaving its perpendicular position.
            // The anchor plus station times axis then lands where a point with that station (as a
            // dot product with the axis) would lie. Example: axis (1,0,0) and point (3,2,5) give
            // anchor (0,2,0).
            XYZ axisAnchor = start0 - stationAxis * start0.DotProduct(stationAxis);

            // Continuing the example: stations 3 and 9, outward (0,-1,0) and offset 1.5 give p1
            // (3,0.5,0) and p2 (9,0.5,0).
            XYZ p1 = axisAnchor + stationAxis * startStation + outwardDirection * outwardOffset;
            XYZ p2 = axisAnchor + stationAxis * endStation + outwardDirection * outwardOffset;

            // Line.CreateBound rejects near-zero-length lines, so a single-station chain gets a 1
            // ft line along the axis instead.
            if ((p2 - p1).GetLength() < 1e-6)
                p2 = p1 + stationAxis * 1.0;

            return Line.CreateBound(p1, p2);
        }

        private static Line OffsetLineAlongOutwardV5(
            Line source,
            XYZ outwardDirection,
            double offset)
        {
            // Both ends move by the same vector, so the length and direction are kept. A negative
            // offset moves the line inward.
            XYZ delta = outwardDirection * offset;
            return Line.CreateBound(
                source.GetEndPoint(0) + delta,
                source.GetEndPoint(1) + delta);
        }

        /// <summary>
        /// Writes an extra ownership section for one specific curtain wall, matched by id against
        /// CurtainReferenceOwnershipElementIdV5; it does nothing when that candidate is absent.
        /// </summary>
        private static void LogCurtainReferenceOwnershipV5(
            Document doc,
            List<OpeningCandidateV5> candidates,
            string diagnosticPath,
            StringBuilder diagnosticLog)
        {
            // diagnosticPath may be empty. The section is still appended, but the flush at the end
            // then writes nothing.
            if (doc == null || candidates == null || diagnosticLog == null)
                return;

            OpeningCandidateV5 gw05 = null;
            // Only the first candidate whose id matches is reported.
            foreach (OpeningCandidateV5 x in candidates)
            {
                if (x == null || x.OpeningId == null) continue;
                if (GalroLiaElementIdCompat.GetValue(x.OpeningId) == CurtainReferenceOwnershipElementIdV5)
                {
                    gw05 = x;
                    break;
                }
            }

            if (gw05 == null)
                return;

            diagnosticLog.AppendLine();
            diagnosticLog.AppendLine("=== GW05 CURTAIN REFERENCE OWNERSHIP ===");
            diagnosticLog.AppendLine("CurtainWallId=" + GalroLiaElementIdCompat.GetValue(gw05.OpeningId).ToString());
            // These approximate values are logged before EnsureCurtainAuthoritativeStationsV5
            // runs, so they show the candidate's state before that call.
            diagnosticLog.AppendLine("ApproximateStartMm=" + FtToMmV5(gw05.ApproxStartStation).ToString());
            diagnosticLog.AppendLine("ApproximateEndMm=" + FtToMmV5(gw05.ApproxEndStation).ToString());
            diagnosticLog.AppendLine("ApproximateWidthMm=" + FtToMmV5(gw05.ApproxEndStation - gw05.ApproxStartStation).ToString());
            EnsureCurtainAuthoritativeStationsV5(gw05);
            diagnosticLog.AppendLine("AuthoritativeStartMm=" + FtToMmV5(gw05.AuthoritativeStartStation).ToString());
            diagnosticLog.AppendLine("AuthoritativeEndMm=" + FtToMmV5(gw05.AuthoritativeEndStation).ToString());
            diagnosticLog.AppendLine("AuthoritativeWidthMm=" + FtToMmV5(gw05.AuthoritativeEndStation - gw05.AuthoritativeStartStation).ToString());
            // The attempt log is appended as is, so its own text decides the line breaks.
            if (!string.IsNullOrEmpty(gw05.ReferenceAttemptLogEntry))
            {
                diagnosticLog.AppendLine("CURTAIN_REFERENCE_ATTEMPTS");
                diagnosticLog.Append(gw05.ReferenceAttemptLogEntry);
            }
            // Both keys print the same ReferenceMethod field.
            diagnosticLog.AppendLine("FinalReferenceMethod=" + (gw05.ReferenceMethod ?? string.Empty));
            diagnosticLog.AppendLine("ReferenceMethod=" + (gw05.ReferenceMethod ?? string.Empty));
            diagnosticLog.AppendLine("HasUsableReferences=" + (gw05.HasReferences ? "yes" : "no"));
            diagnosticLog.AppendLine("UsesMarkerFallback=" + (gw05.UsedMarkerFallback ? "yes" : "no"));
            // The final width is written only when usable references exist; otherwise the key is
            // omitted.
            if (gw05.HasReferences)
                diagnosticLog.AppendLine("FinalWidthMm=" + FtToMmV5(gw05.EndStation - gw05.StartStation).ToString());

            AppendOneReferenceOwnershipDiagV5(
                doc, diagnosticLog,
                "Start",
                gw05.StartReference, gw05.StartPoint,
                gw05.OpeningId);

            AppendOneReferenceOwnershipDiagV5(
                doc, diagnosticLog,
                "End",
                gw05.EndReference, gw05.EndPoint,
                gw05.OpeningId);

            XYZ locStart, locEnd;
            // Both endpoints stay null when the id is not a wall with a straight location line.
            // The distance lines below then print empty values.
            GetCurtainLocationEndpointsV5(doc, gw05.OpeningId, out locStart, out locEnd);
            diagnosticLog.AppendLine(
                "StartReferenceDistanceFromLocationEndpointMm=" +
                FormatDistanceToNearestEndpointMmV5(gw05.StartPoint, locStart, locEnd));
            diagnosticLog.AppendLine(
                "EndReferenceDistanceFromLocationEndpointMm=" +
                FormatDistanceToNearestEndpointMmV5(gw05.EndPoint, locStart, locEnd));

            // Only positive ids are shown; zero or negative prints "none".
            diagnosticLog.AppendLine(
                "AdjacentBasicWallIdForStartReference=" +
                (gw05.CurtainStartFallbackWallId > 0 ? gw05.CurtainStartFallbackWallId.ToString() : "none"));
            diagnosticLog.AppendLine(
                "AdjacentBasicWallIdForEndReference=" +
                (gw05.CurtainEndFallbackWallId > 0 ? gw05.CurtainEndFallbackWallId.ToString() : "none"));
            if (gw05.CurtainStartFallbackWallId > 0 || gw05.CurtainEndFallbackWallId > 0)
            {
                diagnosticLog.AppendLine(
                    "AdjacentBasicWallIdsSelectedByTryResolveCurtainAdjacent=" +
                    gw05.CurtainStartFallbackWallId.ToString() + "," + gw05.CurtainEndFallbackWallId.ToString());
            }
            else
            {
                diagnosticLog.AppendLine("AdjacentBasicWallIdsSelectedByTryResolveCurtainAdjacent=none");
            }

            // Rewrites the file with everything accumulated so far, not just this section.
            FlushDiagnosticFileV5(diagnosticPath, diagnosticLog);
        }

        /// <summary>
        /// Writes exactly six prefixed lines even when the reference or document is null, keeping
        /// default values. Each lookup is guarded on its own, so one failing property leaves only
        /// its field at the default.
        /// </summary>
        private static void AppendOneReferenceOwnershipDiagV5(
            Document doc,
            StringBuilder diagnosticLog,
            string prefix,
            Reference reference,
            XYZ point,
            ElementId curtainWallId)
        {
            long rid = 0L;
            string stable = string.Empty;
            string category = string.Empty;
            string name = string.Empty;
            bool belongs = false;

            if (reference != null && doc != null)
            {
                try { rid = GalroLiaElementIdCompat.GetValue(reference.ElementId); }
                catch { rid = 0L; }

                try { stable = reference.ConvertToStableRepresentation(doc) ?? string.Empty; }
                catch { stable = string.Empty; }

                Element refEl = null;
                try { refEl = doc.GetElement(reference.ElementId); }
                catch { refEl = null; }

                if (refEl != null)
                {
                    try { name = refEl.Name ?? string.Empty; }
                    catch { name = string.Empty; }
                    try { if (refEl.Category != null) category = refEl.Category.Name ?? string.Empty; }
                    catch { category = string.Empty; }
                }

                // Ownership is judged by element id alone. A reference on another element reports
                // "no" even if its point lies on the curtain wall.
                if (curtainWallId != null && rid == GalroLiaElementIdCompat.GetValue(curtainWallId))
                    belongs = true;
            }

            diagnosticLog.AppendLine(prefix + "ReferenceElementId=" + rid.ToString());
            diagnosticLog.AppendLine(prefix + "ReferenceStableRepresentation=" + stable);
            diagnosticLog.AppendLine(prefix + "ReferenceElementCategory=" + category);
            diagnosticLog.AppendLine(prefix + "ReferenceElementName=" + name);
            diagnosticLog.AppendLine(prefix + "ReferencePointMm=" + FormatXyzMmV5(point));
            diagnosticLog.AppendLine(prefix + "ReferenceBelongsToCurtainWall=" + (belongs ? "yes" : "no"));
        }

        private static string FormatXyzMmV5(XYZ p)
        {
            if (p == null) return "null";
            // Each coordinate is converted from feet and rounded to whole millimetres.
            return FtToMmV5(p.X).ToString() + "," + FtToMmV5(p.Y).ToString() + "," + FtToMmV5(p.Z).ToString();
        }

        /// <summary>
        /// Both outputs come back null when the document or id is null, or the element is not a
        /// straight-lined wall. Otherwise they are flattened to Z = 0.
        /// </summary>
        private static void GetCurtainLocationEndpointsV5(
            Document doc, ElementId curtainId,
            out XYZ start, out XYZ end)
        {
            start = null; end = null;
            if (doc == null || curtainId == null) return;
            Wall wall = doc.GetElement(curtainId) as Wall;
            Line ln;
            if (!TryGetWallLocationLineV5(wall, out ln))
                return;
            XYZ s = FlattenV5(ln.GetEndPoint(0));
            XYZ e = FlattenV5(ln.GetEndPoint(1));
            start = s; end = e;
        }

        /// <summary>
        /// Measures only in plan, ignoring Z, and keeps the nearer endpoint. Example: point (1,0,0)
        /// with ends (0,0,0) and (10,0,0) gives 1 ft, which is 305 mm. It returns an empty string
        /// when the point or both endpoints are missing.
        /// </summary>
        private static string FormatDistanceToNearestEndpointMmV5(XYZ point, XYZ locStart, XYZ locEnd)
        {
            if (point == null) return "";
            XYZ p = FlattenV5(point);
            double best = double.MaxValue;
            if (locStart != null) best = Math.Min(best, p.DistanceTo(FlattenV5(locStart)));
            if (locEnd != null) best = Math.Min(best, p.DistanceTo(FlattenV5(locEnd)));
            if (best == double.MaxValue) return "";
            return FtToMmV5(best).ToString();
        }

        private static void FlushDiagnosticFileV5(string diagnosticPath, StringBuilder diagnosticLog)
        {
            if (string.IsNullOrEmpty(diagnosticPath) || diagnosticLog == null)
                return;
            // Overwrites the file on each call. Write errors are swallowed, so diagnostics never
            // interrupt the command.
            try { System.IO.File.WriteAllText(diagnosticPath, diagnosticLog.ToString(), Encoding.UTF8); }
            catch { }
        }

        /// <summary>
        /// Lists each non-null chain wall with six lines. Walls without a straight location line
        /// still appear, with null points and a length of 0.
        /// </summary>
        private static void AppendChainWallSelectionDiagnosticV5(
            string diagnosticPath,
            StringBuilder diagnosticLog,
            List<Wall> chainWalls)
        {
            if (diagnosticLog == null) return;
            diagnosticLog.AppendLine();
            diagnosticLog.AppendLine("=== CHAIN WALL SELECTION DIAGNOSTIC ===");
            if (chainWalls != null)
            {
                foreach (Wall w in chainWalls)
                {
                    if (w == null) continue;
                    XYZ s = null, e = null, dir = null;
                    double lenMm = 0.0;
                    XYZ mid = null;
                    Line ln;
                    if (TryGetWallLocationLineV5(w, out ln))
                    {
                        s = FlattenV5(ln.GetEndPoint(0));
                        e = FlattenV5(ln.GetEndPoint(1));
                        XYZ d = e - s;
                        // Applies the 304.8 mm per foot factor directly and rounds only when
                        // printing.
                        lenMm = d.GetLength() * 304.8;
                        // The midpoint is taken from the 3D ends and then flattened, which gives
                        // the same plan point as averaging the flattened ends.
                        mid = FlattenV5((ln.GetEndPoint(0) + ln.GetEndPoint(1)) * 0.5);
                        if (d.GetLength() > 1e-9) dir = d.Normalize();
                    }
                    diagnosticLog.AppendLine("ChainWallId=" + GalroLiaElementIdCompat.GetValue(w.Id).ToString());
                    diagnosticLog.AppendLine("Start=" + FormatXyzV5(s));
                    diagnosticLog.AppendLine("End=" + FormatXyzV5(e));
                    diagnosticLog.AppendLine("Direction=" + FormatXyzV5(dir));
                    diagnosticLog.AppendLine("LengthMm=" + ((int)Math.Round(lenMm)).ToString());
                    diagnosticLog.AppendLine("Midpoint=" + FormatXyzV5(mid));
                }
            }
            FlushDiagnosticFileV5(diagnosticPath, diagnosticLog);
        }

        private static string GetReportPathV5()
        {
            // The folder under the user's temp path is created on demand, so the first report does
            // not fail on a missing directory.
            string dir = Path.Combine(Path.GetTempPath(), "RevitAIPlugin");
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            return Path.Combine(dir, ReportFileName);
        }

        private static int FtToMmV5(double ft)
        {
            // Math.Round defaults to round-half-to-even. Example: 1 ft becomes 304.8, which rounds
            // to 305.
            return (int)Math.Round(ft * 304.8);
        }

        /// <summary>
        /// Builds a report independent of the diagnostic StringBuilder, with sections for side
        /// choice, candidate totals, one block per candidate and a summary, then overwrites the
        /// temp report file. Any exception, including a null selectedWalls or candidates, is
        /// swallowed and no file is written.
        /// </summary>
        private static void WriteDiagnosticReportV5(
            List<Wall> selectedWalls,
            XYZ globalWallDirection,
            XYZ candidateDimensionDirection,
            XYZ averageWallMidpoint,
            XYZ roughPoint1,
            double outwardDot,
            XYZ stationAxis,
            XYZ outwardDirection,
            XYZ dimensionDirection,
            string selectedSideCardinal,
            XYZ correctedPoint2,
            double sideStartStation,
            double sideEndStation,
            List<OpeningCandidateV5> candidates,
            int openingDimsCreated,
            bool wallChainCreated,
            bool overallCreated,
            int markerFallbacks)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Full Stack Dimensions V5");
                // Uses local time for the timestamp.
                sb.AppendLine("Generated: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                sb.AppendLine();

                sb.AppendLine("SIDE");
                sb.AppendLine("----");
                sb.AppendLine("globalWallDirection=" + FormatXyzV5(globalWallDirection));
                sb.AppendLine("candidateDimensionDirection=" + FormatXyzV5(candidateDimensionDirection));
                sb.AppendLine("dimensionDirection=" + FormatXyzV5(dimensionDirection));
                sb.AppendLine("stationAxis=" + FormatXyzV5(stationAxis));
                sb.AppendLine("outwardDot=" + outwardDot.ToString("F6"));
                sb.AppendLine("outwardDirection=" + FormatXyzV5(outwardDirection));
                sb.AppendLine("selectedSideCardinal=" + (selectedSideCardinal ?? string.Empty));
                sb.AppendLine("averageWallMidpoint=" + FormatXyzV5(averageWallMidpoint));
                sb.AppendLine("roughPoint1=" + FormatXyzV5(roughPoint1));
                sb.AppendLine("correctedPoint2=" + FormatXyzV5(correctedPoint2));
                sb.AppendLine("sideStartStationMm=" + FtToMmV5(sideStartStation).ToString());
                sb.AppendLine("sideEndStationMm=" + FtToMmV5(sideEndStation).ToString());
                sb.AppendLine("selectedWallIds=" + string.Join(",", selectedWalls.Select(w => GalroLiaElementIdCompat.GetValue(w.Id)).ToArray()));
                sb.AppendLine();

                // Category names are matched exactly, so any other category string counts only in
                // totalCandidates.
                int doorCount = candidates.Count(c => c.CategoryName == "Door");
                int windowCount = candidates.Count(c => c.CategoryName == "Window");
                int curtainCount = candidates.Count(c => c.CategoryName == "CurtainWall");
                sb.AppendLine("CANDIDATE TOTALS");
                sb.AppendLine("----------------");
                sb.AppendLine("doorCandidates=" + doorCount.ToString());
                sb.AppendLine("windowCandidates=" + windowCount.ToString());
                sb.AppendLine("curtainWallCandidates=" + curtainCount.ToString());
                sb.AppendLine("totalCandidates=" + candidates.Count.ToString());
                sb.AppendLine();

                // Sorting by approximate start lists candidates in station order along the axis.
                foreach (OpeningCandidateV5 o in candidates.OrderBy(x => x.ApproxStartStation))
                {
                    double apxW = o.ApproxEndStation - o.ApproxStartStation;
                    // Without references the usable width is 0; the exact fields below print
                    // empty.
                    double usableW = o.HasReferences ? o.EndStation - o.StartStation : 0.0;

                    sb.AppendLine("OpeningType=" + o.CategoryName);
                    sb.AppendLine("SourceElementId=" + GalroLiaElementIdCompat.GetValue(o.OpeningId).ToString());
                    sb.AppendLine("HostWallId=" + GalroLiaElementIdCompat.GetValue(o.HostWallId).ToString());
                    sb.AppendLine("ApproximateStartMm=" + FtToMmV5(o.ApproxStartStation).ToString());
                    sb.AppendLine("ApproximateEndMm=" + FtToMmV5(o.ApproxEndStation).ToString());
                    sb.AppendLine("ApproximateWidthMm=" + FtToMmV5(apxW).ToString());

                    if (o.CategoryName == "CurtainWall")
                    {
                        // Runs before the authoritative stations are read, because this call
                        // prepares them on the candidate.
                        EnsureCurtainAuthoritativeStationsV5(o);
                        double authoritativeW = o.AuthoritativeEndStation - o.AuthoritativeStartStation;
                        sb.AppendLine("AuthoritativeStartMm=" + FtToMmV5(o.AuthoritativeStartStation).ToString());
                        sb.AppendLine("AuthoritativeEndMm=" + FtToMmV5(o.AuthoritativeEndStation).ToString());
                        sb.AppendLine("AuthoritativeWidthMm=" + FtToMmV5(authoritativeW).ToString());

                        if (!string.IsNullOrEmpty(o.ReferenceAttemptLogEntry))
                        {
                            sb.AppendLine("CURTAIN_REFERENCE_ATTEMPTS");
                            sb.Append(o.ReferenceAttemptLogEntry);
                            // Keeps the next key on its own line when the attempt log does not end
                            // with a newline.
                            if (!o.ReferenceAttemptLogEntry.EndsWith("\n"))
                                sb.AppendLine();
                        }
                        sb.AppendLine("AttemptedReferenceMethod=" + (o.AttemptedReferenceMethod ?? string.Empty));

                        if (o.ResolvedStationsValid)
                        {
                            double resolvedW = o.ResolvedStationMaxFt - o.ResolvedStationMinFt;
                            sb.AppendLine("ResolvedStartMm=" + FtToMmV5(o.ResolvedStationMinFt).ToString());
                            sb.AppendLine("ResolvedEndMm=" + FtToMmV5(o.ResolvedStationMaxFt).ToString());
                            sb.AppendLine("ResolvedWidthMm=" + FtToMmV5(resolvedW).ToString());
                            // Differences are absolute, so they show size but not direction.
                            sb.AppendLine("StartDifferenceMm=" + FtToMmV5(Math.Abs(o.ResolvedStationMinFt - o.AuthoritativeStartStation)).ToString());
                            sb.AppendLine("EndDifferenceMm=" + FtToMmV5(Math.Abs(o.ResolvedStationMaxFt - o.AuthoritativeEndStation)).ToString());
                            sb.AppendLine("WidthDifferenceMm=" + FtToMmV5(Math.Abs(resolvedW - authoritativeW)).ToString());
                        }
                        sb.AppendLine("ReferencePairAccepted=" + (o.ReferencePairAccepted ? "yes" : "no"));
                        sb.AppendLine("ReferencePairRejectedReason=" + (o.ReferencePairRejectedReason ?? string.Empty));
                        sb.AppendLine("FinalReferenceMethod=" + (o.ReferenceMethod ?? string.Empty));
                        // Uses the reference width when references exist. Otherwise it uses the
                        // authoritative width only for the location-curve marker fallback, and
                        // leaves the value empty for any other method.
                        sb.AppendLine(
                            "FinalWidthMm=" +
                            (o.HasReferences ? FtToMmV5(usableW).ToString()
                                : (string.Equals(o.ReferenceMethod, "curtain-wall-location-curve-marker-fallback", StringComparison.Ordinal)
                                    ? FtToMmV5(authoritativeW).ToString() : string.Empty)));
                        sb.AppendLine("UsesMarkerFallback=" + (o.UsedMarkerFallback ? "yes" : "no"));
                    }

                    sb.AppendLine("VisibilitySamplesClear=" + o.ClearSampleCount.ToString());
                    sb.AppendLine("IsVisible=" + (o.IsVisible ? "yes" : "no"));
                    sb.AppendLine("VisibilityReason=" + (o.RejectionReason ?? string.Empty));
                    sb.AppendLine("ReferenceMethod=" + (o.ReferenceMethod ?? string.Empty));
                    sb.AppendLine("HasUsableReferences=" + (o.HasReferences ? "yes" : "no"));
                    sb.AppendLine("ExactStartMm=" + (o.HasReferences ? FtToMmV5(o.StartStation).ToString() : ""));
                    sb.AppendLine("ExactEndMm=" + (o.HasReferences ? FtToMmV5(o.EndStation).ToString() : ""));
                    sb.AppendLine("ExactWidthMm=" + (o.HasReferences ? FtToMmV5(usableW).ToString() : ""));
                    sb.AppendLine("FailureReason=" + (o.FailureReason ?? string.Empty));
                    sb.AppendLine();
                }

                int visibleDoors = candidates.Count(c => c.CategoryName == "Door" && c.IsVisible);
                int visibleWindows = candidates.Count(c => c.CategoryName == "Window" && c.IsVisible);
                int visibleCurtains = candidates.Count(c => c.CategoryName == "CurtainWall" && c.IsVisible);
                int hidden = candidates.Count(c => !c.IsVisible);
                // Counts only candidates that have references and one of two named methods. The
                // marker-fallback count below ignores both visibility and references.
                int permanentRef = candidates.Count(c => c.HasReferences && (c.ReferenceMethod == "host-reference-permanent-face" || c.ReferenceMethod == "mullion-chain-mask"));
                int markerFallbackCount = candidates.Count(c => c.ReferenceMethod == "host-marker-fallback" || c.ReferenceMethod == "curtain-wall-location-curve-marker-fallback");
                int readyCount = candidates.Count(c => c.IsVisible && c.HasReferences);

                sb.AppendLine("SUMMARY");
                sb.AppendLine("-------");
                sb.AppendLine("visibleDoors=" + visibleDoors.ToString());
                sb.AppendLine("visibleWindows=" + visibleWindows.ToString());
                sb.AppendLine("visibleCurtainWalls=" + visibleCurtains.ToString());
                sb.AppendLine("hiddenCandidates=" + hidden.ToString());
                sb.AppendLine("permanentReferenceCandidates=" + permanentRef.ToString());
                sb.AppendLine("markerFallbackCandidates=" + markerFallbackCount.ToString());
                sb.AppendLine("dimensionReadyCandidates=" + readyCount.ToString());
                sb.AppendLine("openingDimensionsCreated=" + openingDimsCreated.ToString());
                sb.AppendLine("wallChainCreated=" + (wallChainCreated ? "yes" : "no"));
                sb.AppendLine("overallCreated=" + (overallCreated ? "yes" : "no"));
                sb.AppendLine("markerFallbacksUsed=" + markerFallbacks.ToString());
                // The overall offset is printed as a literal 2.0, while the other two come from
                // the class constants.
                sb.AppendLine("openingOffsetFt=" + OpeningOffsetFtV5.ToString("F2") + " wallChainOffsetFt=" + WallChainOffsetFtV5.ToString("F2") + " overallOffsetFt=" + 2.0.ToString("F2"));
                sb.AppendLine("markerCleanupSkipped=yes");

                // Overwrites the previous report on each run.
                File.WriteAllText(GetReportPathV5(), sb.ToString());
            }
            catch
            {
            }
        }

        private static string FormatXyzV5(XYZ p)
        {
            if (p == null)
                return "null";
            // Prints feet with six decimals and "null" for a missing point, using the current
            // culture's number format.
            return p.X.ToString("F6") + "," + p.Y.ToString("F6") + "," + p.Z.ToString("F6");
        }
    }
}
