/*
 * Turns the dimension command's geometry and candidate state into plain-text key=value diagnostic
 * reports. Helpers convert Revit internal feet into whole millimetres or six-decimal strings, and
 * they write references, wall centerlines and chain walls into a StringBuilder that the caller
 * supplies. WriteV5DiagnosticFile builds its own report covering side selection, per-candidate
 * opening data and summary counts, then writes it to a fixed file under the temp folder and
 * swallows any exception. AppendWindowZeroSegmentInvestigation walks the final marker list in
 * order, flags adjacent pairs that round to within 1 mm, and classifies the likely cause of each
 * near-zero segment.
 */
using System.Collections.Generic;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV5 : IExternalCommand
    {
        /// <summary>
        /// Appends six labelled lines describing one dimension reference. Each lookup runs in its
        /// own try with a default value, so a null reference or document, a missing element or a
        /// throwing property still yields all six lines, filled with 0 or empty values. The label
        /// prefix lets callers write several references, such as "A" and "B", into one report
        /// without key clashes.
        /// </summary>
        private static void AppendReference(Document doc, StringBuilder report, string label, Reference reference, XYZ point, ElementId hostId)
        {
            long elementId = 0;
            string stable = string.Empty;
            string categoryName = string.Empty;
            string sourceName = string.Empty;
            bool belongsToHost = false;

            if (reference != null && doc != null)
            {
                try { elementId = RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(reference.ElementId); } catch { elementId = 0; }
                try { stable = reference.ConvertToStableRepresentation(doc) ?? string.Empty; } catch { stable = string.Empty; }
                Element sourceElement = null;
                try { sourceElement = doc.GetElement(reference.ElementId); } catch { sourceElement = null; }
                if (sourceElement != null)
                {
                    try { sourceName = sourceElement.Name ?? string.Empty; } catch { sourceName = string.Empty; }
                    try { if (sourceElement.Category != null) categoryName = sourceElement.Category.Name ?? string.Empty; } catch { categoryName = string.Empty; }
                }
                // The host test compares numeric id values. The flag is yes only when the
                // referenced element is the host element itself, not a different element such as a
                // hosted instance.
                if (hostId != ElementId.InvalidElementId && elementId == RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(hostId))
                    belongsToHost = true;
            }

            report.AppendLine(label + "ReferenceElementId=" + elementId);
            report.AppendLine(label + "ReferenceStableRepresentation=" + stable);
            report.AppendLine(label + "ReferenceElementCategory=" + categoryName);
            report.AppendLine(label + "ReferenceElementName=" + sourceName);
            report.AppendLine(label + "ReferencePointMm=" + PointToMillimeters(point));
            report.AppendLine(label + "ReferenceBelongsToCurtainWall=" + (belongsToHost ? "yes" : "no"));
        }

        /// <summary>
        /// Formats a point as three comma-separated whole-millimetre values, or the literal "null";
        /// for example (1, 0.5, 0) ft gives "305,152,0".
        /// </summary>
        private static string PointToMillimeters(XYZ point)
        {
            if (point == null) return "null";
            return ToMillimeters(point.X) + "," + ToMillimeters(point.Y) + "," + ToMillimeters(point.Z);
        }
        /// <summary>
        /// Returns the two ends of a wall's location line, each passed through PlanPoint. Both
        /// outputs stay null when the document or id is null or when TryCurveLine reports no line,
        /// so callers must null-check them.
        /// </summary>
        private static void GetWallCenterline(Document doc, ElementId wallId, out XYZ a, out XYZ b)
        {
            a = null; b = null;
            if (doc == null || wallId == null) return;
            Wall wall = doc.GetElement(wallId) as Wall;
            Line locationLine; if (!TryCurveLine(wall, out locationLine)) return;
            XYZ p0 = PlanPoint(locationLine.GetEndPoint(0)); XYZ p1 = PlanPoint(locationLine.GetEndPoint(1));
            a = p0; b = p1;
        }
        /// <summary>
        /// Returns the smaller distance from the point to either given end, as whole millimetres in
        /// text; null ends are skipped. For example, a point 1 ft from a and 3 ft from b gives
        /// "305".
        /// </summary>
        private static string FormatNearestDimensionDistance(XYZ point, XYZ a, XYZ b)
        {
            if (point == null) return "";
            XYZ p = PlanPoint(point); double best = double.MaxValue;
            if (a != null) best = Math.Min(best, p.DistanceTo(PlanPoint(a)));
            if (b != null) best = Math.Min(best, p.DistanceTo(PlanPoint(b)));
            // best still at MaxValue means neither end was available, so there was nothing to
            // measure and the result is empty.
            if (best == double.MaxValue) return "";
            return ToMillimeters(best).ToString();
        }
        /// <summary>
        /// Overwrites the file with the whole report using Encoding.UTF8, which writes a byte-order
        /// mark; I/O failures are swallowed so diagnostics cannot abort the command.
        /// </summary>
        private static void WriteDiagnosticFile(string path, StringBuilder report)
        {
            if (string.IsNullOrEmpty(path) || report == null) return;
            try { File.WriteAllText(path, report.ToString(), Encoding.UTF8); } catch { }
        }
        /// <summary>
        /// Appends one block per non-null chain wall with its plan start, end, unit direction,
        /// length and midpoint. It then rewrites the whole accumulated report to path, not just the
        /// new section.
        /// </summary>
        private static void AppendChainSelectionDiagnostic(string path, StringBuilder report, List<Wall> chainWalls)
        {
            if (report == null) return;
            report.AppendLine(); report.AppendLine("=== CHAIN WALL SELECTION DIAGNOSTIC ===");
            if (chainWalls != null) foreach (Wall chainWall in chainWalls)
            {
                if (chainWall == null) continue;
                // These defaults keep the block printable when the wall yields no line: the points
                // print as "null" and the length as 0.
                XYZ csc2 = null, cec = null, pd2 = null; double cl = 0.0; XYZ mp = null;
                Line locationLine2; if (TryCurveLine(chainWall, out locationLine2))
                {
                    csc2 = PlanPoint(locationLine2.GetEndPoint(0));
                    cec = PlanPoint(locationLine2.GetEndPoint(1));
                    XYZ d2 = cec - csc2;
                    // The length in mm is kept as a double and rounded only when printed; for
                    // example, a 10 ft wall gives 3048.
                    cl = d2.GetLength() * 304.8;
                    mp = PlanPoint((locationLine2.GetEndPoint(0) + locationLine2.GetEndPoint(1)) * 0.5);
                    // A zero-length vector is never normalized, so a degenerate wall leaves
                    // Direction as "null".
                    if (d2.GetLength() > 1e-9) pd2 = d2.Normalize();
                }

                report.AppendLine("ChainWallId=" + RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(chainWall.Id));
                report.AppendLine("Start=" + Pt(csc2));
                report.AppendLine("End=" + Pt(cec));
                report.AppendLine("Direction=" + Pt(pd2));
                report.AppendLine("LengthMm=" + (int)Math.Round(cl));
                report.AppendLine("Midpoint=" + Pt(mp));
            }
            WriteDiagnosticFile(path, report);
        }
        /// <summary>
        /// Creates a RevitAIPlugin folder under the temp path if needed and returns one fixed file
        /// name there, so each run replaces the previous report.
        /// </summary>
        private static string GetDiagnosticPath()
        {
            string folder = Path.Combine(Path.GetTempPath(), "RevitAIPlugin");
            // Directory creation errors propagate to the caller; in WriteV5DiagnosticFile the
            // outer catch absorbs them.
            if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
            return Path.Combine(folder, "FullStackV5.txt");
        }
        /// <summary>
        /// Converts feet to whole millimetres using Math.Round's default banker's rounding. For
        /// example, 0.5 ft = 152.4 gives 152, and a result of exactly .5 mm rounds to the even
        /// neighbour.
        /// </summary>
        private static int ToMillimeters(double value)
        {
            return (int)Math.Round(value * 304.8);
        }
        /// <summary>
        /// Builds the V5 report in four parts: side-selection vectors and stations, per-type
        /// candidate totals, one record per candidate ordered by approximate start, and a summary
        /// of visibility, reference and creation counts. Vectors are printed in raw feet by Pt,
        /// while stations and widths go through ToMillimeters. The whole body sits in one try and
        /// the file is written only at the very end, so any exception ends the method silently.
        /// </summary>
        private static void WriteV5DiagnosticFile(List<Wall> wallChain, XYZ p1, XYZ p2, XYZ avgMid, XYZ rawStart, double dotProduct, XYZ derivedStationAxis, XYZ outDir, XYZ dimDir, string chosenSideCard, XYZ correctedP2, double sideStart, double sideEnd, List<Candidate> allCandidates, int created, bool chainCreated, bool overallCreated, int markerFallbackCandidates)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Full Stack Dimensions V5");
                sb.AppendLine("Generated: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                sb.AppendLine();
                sb.AppendLine("SIDE");
                sb.AppendLine("----");
                sb.AppendLine("globalWallDirection=" + Pt(p1));
                sb.AppendLine("candidateDimensionDirection=" + Pt(p2));
                sb.AppendLine("dimensionDirection=" + Pt(dimDir));
                sb.AppendLine("stationAxis=" + Pt(derivedStationAxis));
                sb.AppendLine("outwardDot=" + dotProduct.ToString("F6"));
                sb.AppendLine("outwardDirection=" + Pt(outDir));
                sb.AppendLine("selectedSideCardinal=" + (chosenSideCard ?? string.Empty));
                sb.AppendLine("averageWallMidpoint=" + Pt(avgMid));
                sb.AppendLine("roughPoint1=" + Pt(rawStart));
                sb.AppendLine("correctedPoint2=" + Pt(correctedP2));
                sb.AppendLine("sideStartStationMm=" + ToMillimeters(sideStart));
                sb.AppendLine("sideEndStationMm=" + ToMillimeters(sideEnd));
                // Every wall in wallChain must be non-null here; a null entry throws into the
                // outer catch and no report is written.
                sb.AppendLine("selectedWallIds=" + string.Join(",", wallChain.Select(delegate(Wall w) { return RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(w.Id); })));
                sb.AppendLine();
                // Totals match Type strings exactly and case-sensitively, so a candidate with any
                // other Type appears only in totalCandidates.
                int doorCandidates = allCandidates.Count(delegate(Candidate c) { return c.Type == "Door"; });
                int windowCandidates = allCandidates.Count(delegate(Candidate c) { return c.Type == "Window"; });
                int curtainWallCandidates = allCandidates.Count(delegate(Candidate c) { return c.Type == "CurtainWall"; });
                sb.AppendLine("CANDIDATE TOTALS");
                sb.AppendLine("----------------");
                sb.AppendLine("doorCandidates=" + doorCandidates);
                sb.AppendLine("windowCandidates=" + windowCandidates);
                sb.AppendLine("curtainWallCandidates=" + curtainWallCandidates);
                sb.AppendLine("totalCandidates=" + allCandidates.Count);
                sb.AppendLine();
                // Candidate fields ending in Mm are passed through ToMillimeters, so they are
                // treated as feet here. OrderBy is stable, so candidates with equal starts keep
                // their list order.
                foreach (Candidate cx in allCandidates.OrderBy(delegate(Candidate c) { return c.ApproxStartMm; }))
                {
                    double apxWidthfix = cx.ApproxEndMm - cx.ApproxStartMm;
                    // The exact width is computed only when the candidate has usable exact
                    // references; otherwise 0 is carried and the exact-width lines below print
                    // nothing.
                    double apxWidth = (cx.UsableExactReference ? (cx.ExactEndMm - cx.ExactStartMm) : 0.0);
                    sb.AppendLine("OpeningType=" + cx.Type);
                    sb.AppendLine("SourceElementId=" + RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(cx.Element));
                    sb.AppendLine("HostWallId=" + RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(cx.HostId));
                    sb.AppendLine("ApproximateStartMm=" + ToMillimeters(cx.ApproxStartMm));
                    sb.AppendLine("ApproximateEndMm=" + ToMillimeters(cx.ApproxEndMm));
                    sb.AppendLine("ApproximateWidthMm=" + ToMillimeters(apxWidthfix));
                    if (cx.Type == "CurtainWall")
                    {
                        // This call runs before the Auth, CurtainAttempts and AttemptedMethod
                        // fields below are read, so whatever it stores on the candidate is what
                        // the report shows.
                        RecordCurtainGeometryAndRetry(cx);
                        double geoWidthfix = cx.AuthStationEnd - cx.AuthStationStart;
                        sb.AppendLine("AuthoritativeStartMm=" + ToMillimeters(cx.AuthStationStart));
                        sb.AppendLine("AuthoritativeEndMm=" + ToMillimeters(cx.AuthStationEnd));
                        sb.AppendLine("AuthoritativeWidthMm=" + ToMillimeters(geoWidthfix));
                        if (!string.IsNullOrEmpty(cx.CurtainAttempts))
                        {
                            sb.AppendLine("CURTAIN_REFERENCE_ATTEMPTS");
                            sb.Append(cx.CurtainAttempts);
                            // CurtainAttempts is appended raw, and a newline is added only when it
                            // lacks one, so the next key starts on its own line.
                            if (!cx.CurtainAttempts.EndsWith("\n")) sb.AppendLine();
                        }
                        sb.AppendLine("AttemptedReferenceMethod=" + (cx.AttemptedMethod ?? string.Empty));
                        if (cx.AttemptedMethodSucceeded)
                        {
                            double candW = cx.AttemptedMethodEnd - cx.AttemptedMethodStart;
                            sb.AppendLine("ResolvedStartMm=" + ToMillimeters(cx.AttemptedMethodStart));
                            sb.AppendLine("ResolvedEndMm=" + ToMillimeters(cx.AttemptedMethodEnd));
                            sb.AppendLine("ResolvedWidthMm=" + ToMillimeters(candW));
                            // Differences are absolute station gaps between the resolved pair and
                            // the authoritative geometry, converted after subtracting; for
                            // example, ends 0.01 ft apart print 3.
                            sb.AppendLine("StartDifferenceMm=" + ToMillimeters(Math.Abs(cx.AttemptedMethodStart - cx.AuthStationStart)));
                            sb.AppendLine("EndDifferenceMm=" + ToMillimeters(Math.Abs(cx.AttemptedMethodEnd - cx.AuthStationEnd)));
                            sb.AppendLine("WidthDifferenceMm=" + ToMillimeters(Math.Abs(candW - geoWidthfix)));
                        }
                        sb.AppendLine("ReferencePairAccepted=" + (cx.CurtainReferencePairAccepted ? "yes" : "no"));
                        sb.AppendLine("ReferencePairRejectedReason=" + (cx.CurtainReferencePairRejectedReason ?? string.Empty));
                        sb.AppendLine("FinalReferenceMethod=" + (cx.ReferenceMethod ?? string.Empty));
                        // The final width is the exact reference width when usable. Otherwise it
                        // is the authoritative geometry width, but only when the method is exactly
                        // the marker-fallback name under ordinal comparison; in any other case it
                        // is empty.
                        sb.AppendLine("FinalWidthMm=" + (cx.UsableExactReference ? ToMillimeters(apxWidth).ToString() : (string.Equals(cx.ReferenceMethod, "curtain-wall-location-curve-marker-fallback", StringComparison.Ordinal) ? ToMillimeters(geoWidthfix).ToString() : string.Empty)));
                        sb.AppendLine("UsesMarkerFallback=" + (cx.UsesMarkerFallback ? "yes" : "no"));
                    }
                    sb.AppendLine("VisibilitySamplesClear=" + cx.ClearSampleCount);
                    sb.AppendLine("IsVisible=" + (cx.IsVisible ? "yes" : "no"));
                    sb.AppendLine("VisibilityReason=" + (cx.VisibilityReason ?? string.Empty));
                    sb.AppendLine("ReferenceMethod=" + (cx.ReferenceMethod ?? string.Empty));
                    sb.AppendLine("HasUsableReferences=" + (cx.UsableExactReference ? "yes" : "no"));
                    sb.AppendLine("ExactStartMm=" + (cx.UsableExactReference ? ToMillimeters(cx.ExactStartMm).ToString() : ""));
                    sb.AppendLine("ExactEndMm=" + (cx.UsableExactReference ? ToMillimeters(cx.ExactEndMm).ToString() : ""));
                    sb.AppendLine("ExactWidthMm=" + (cx.UsableExactReference ? ToMillimeters(apxWidth).ToString() : ""));
                    sb.AppendLine("FailureReason=" + (cx.FailureReason ?? string.Empty));
                    sb.AppendLine();
                }
                // Summary counts use the IsDoor, IsWindow and IsCurtainWall flags combined with
                // visibility, unlike the totals above, which match Type strings.
                int vDoorCount = allCandidates.Count(delegate(Candidate c) { return c.IsDoor && c.IsVisible; });
                int vWindowCount = allCandidates.Count(delegate(Candidate c) { return c.IsWindow && c.IsVisible; });
                int vCurtainCount = allCandidates.Count(delegate(Candidate c) { return c.IsCurtainWall && c.IsVisible; });
                int hiddenCandidates = allCandidates.Count(delegate(Candidate c) { return !c.IsVisible; });
                int permanentCandidates = allCandidates.Count(delegate(Candidate c) { return c.UsableExactReference; });
                // A candidate counts once as a marker fallback when either of its two fallback
                // flags is set.
                int markerFallback = allCandidates.Count(delegate(Candidate c) { return (c.UseMarkerFallback || c.UsesMarkerFallback); });
                int dimReady = allCandidates.Count(delegate(Candidate c) { return c.Present; });
                sb.AppendLine("SUMMARY");
                sb.AppendLine("-------");
                sb.AppendLine("visibleDoors=" + vDoorCount);
                sb.AppendLine("visibleWindows=" + vWindowCount);
                sb.AppendLine("visibleCurtainWalls=" + vCurtainCount);
                sb.AppendLine("hiddenCandidates=" + hiddenCandidates);
                sb.AppendLine("permanentReferenceCandidates=" + permanentCandidates);
                sb.AppendLine("markerFallbackCandidates=" + markerFallback);
                sb.AppendLine("dimensionReadyCandidates=" + dimReady);
                sb.AppendLine("openingDimensionsCreated=" + created);
                sb.AppendLine("wallChainCreated=" + (chainCreated ? "yes" : "no"));
                sb.AppendLine("overallCreated=" + (overallCreated ? "yes" : "no"));
                // This is the count passed in by the caller, printed beside the count recomputed
                // from the candidates above.
                sb.AppendLine("markerFallbacksUsed=" + markerFallbackCandidates);
                // The overall offset is the literal 2.0, and all three offsets are formatted with
                // two decimals.
                sb.AppendLine("openingOffsetFt=" + J.ToString("F2") +
                              " wallChainOffsetFt=" + j.ToString("F2") +
                              " overallOffsetFt=" + 2.0.ToString("F2"));
                sb.AppendLine("markerCleanupSkipped=yes");
                // No encoding is given, so the text is written as UTF-8 without a byte-order mark,
                // unlike WriteDiagnosticFile.
                File.WriteAllText(GetDiagnosticPath(), sb.ToString());
            }
            catch { }
        }
        /// <summary>
        /// Formats a point in raw internal feet with six decimals, or "null"; unlike
        /// PointToMillimeters, nothing is rounded to millimetres.
        /// </summary>
        private static string Pt(XYZ point)
        {
            if (point == null) return "null";
            return point.X.ToString("F6") + "," + point.Y.ToString("F6") + "," + point.Z.ToString("F6");
        }
        /// <summary>
        /// Adds a window zero-segment section to an existing report, but only when there are at
        /// least two markers to pair. It writes one record per window candidate and one block per
        /// marker in list order. It then checks each adjacent marker pair and, for pairs within
        /// about a millimetre, writes both references and the flags that may explain the overlap,
        /// ending with the number of such pairs found.
        /// </summary>
        private static void AppendWindowZeroSegmentInvestigation(
            Document doc,
            List<DimensionReferenceMarker> markers,
            List<Candidate> allCandidates,
            StringBuilder sb)
        {
            if (sb == null || markers == null || markers.Count < 2) return;
            sb.AppendLine();
            sb.AppendLine("WINDOW ZERO SEGMENT INVESTIGATION");
            sb.AppendLine("---------------------------------");
            sb.AppendLine("ProductionGeometryChanged=no");
            sb.AppendLine("OpeningEngineUnchanged=yes");

            if (allCandidates != null)
                for (int i = 0; i < allCandidates.Count; i++)
                {
                    Candidate candidate = allCandidates[i];
                    if (candidate == null || candidate.Element == null) continue;
                    // A candidate qualifies as a window by its Type string, in any case, or
                    // failing that by its element's category.
                    if (!string.Equals(candidate.Type, "Window", StringComparison.OrdinalIgnoreCase)
                        && !IsWindowElement(doc, candidate.Element))
                        continue;
                    WriteWindowInvestigationRecord(doc, candidate, sb);
                }

            sb.AppendLine();
            sb.AppendLine("FINAL OPENING DIMENSION REFERENCES");
            sb.AppendLine("----------------------------------");
            // Incremented only for coincident adjacent pairs and printed at the end of the
            // section.
            int zeroSegmentCount = 0;
            for (int r = 0; r < markers.Count; r++)
            {
                DimensionReferenceMarker marker = markers[r];
                long elementId = 0;
                string stableReference = "";
                // The id and stable form stay 0 and empty when the marker, its reference or the
                // document is missing.
                if (marker != null && marker.Reference != null && doc != null)
                {
                    try { elementId = RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(marker.Reference.ElementId); } catch { elementId = 0; }
                    stableReference = GetStableRepresentation(doc, marker.Reference) ?? "";
                }
                string sourceKind = DescribeMarkerSourceKind(doc, marker);
                sb.AppendLine();
                sb.AppendLine("ReferenceIndex=" + r);
                sb.AppendLine("ReferenceElementId=" + elementId);
                sb.AppendLine("StableRepresentation=" + stableReference);
                // ToMillimeters already returns a whole number, so the "0.###" format prints a
                // plain integer.
                sb.AppendLine("StationMm=" + (marker != null ? ToMillimeters(marker.StationFeet).ToString("0.###", CultureInfo.InvariantCulture) : ""));
                sb.AppendLine("Role=" + (marker != null ? (marker.Role ?? "") : ""));
                // Prints 0 unless the marker's source kind is "Window" and its source id is set.
                sb.AppendLine("SourceWindowId=" + (marker != null && marker.SourceWindowId != null && string.Equals(marker.SourceWindowKind, "Window", StringComparison.OrdinalIgnoreCase) ? RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(marker.SourceWindowId) : 0));
                sb.AppendLine("SourceKind=" + sourceKind);
                sb.AppendLine("IsFacadeTerminal=" + (marker != null && marker.IsFacadeTerminal ? "yes" : "no"));
                sb.AppendLine("FromMarker=" + (marker != null && marker.FromMarker ? "yes" : "no"));
            }

            sb.AppendLine();
            sb.AppendLine("OPENING ADJACENT SEGMENTS");
            sb.AppendLine("------------------------");
            // Pairs are taken in list order without sorting, so a reversed pair gives a negative
            // length; the coincidence test uses the absolute value.
            for (int i = 0; i + 1 < markers.Count; i++)
            {
                DimensionReferenceMarker left = markers[i];
                DimensionReferenceMarker right = markers[i + 1];
                double lengthMm = ToMillimeters(left != null && right != null ? right.StationFeet - left.StationFeet : 0.0);
                // The length is rounded to whole mm first, so the test accepts raw gaps below 1.5
                // mm. For example, 0.004 ft (1.22 mm) rounds to 1 and counts, while 0.005 ft (1.52
                // mm) rounds to 2 and does not.
                bool coincident = Math.Abs(lengthMm) <= 1.0;
                sb.AppendLine();
                sb.AppendLine("SegmentIndex=" + i);
                sb.AppendLine("SegmentLengthMm=" + lengthMm.ToString("0.###", CultureInfo.InvariantCulture));
                sb.AppendLine("CoincidentWithin1mm=" + (coincident ? "yes" : "no"));
                if (!coincident) continue;

                zeroSegmentCount++;
                sb.AppendLine();
                sb.AppendLine("ZERO/NEAR-ZERO OPENING SEGMENT");
                sb.AppendLine("------------------------------");
                AppendReferenceInvestigation(doc, sb, "A", left);
                AppendReferenceInvestigation(doc, sb, "B", right);

                // All four cause tests are evaluated and printed individually, so more than one
                // can be yes for the same segment.
                bool frameOpeningPair = WindowContactsOpeningFrame(doc, left, right);
                // Two markers that are both flagged FromMarker and share the same source window id
                // indicate a duplicated opening marker.
                bool duplicateOpeningMarker = left != null && right != null
                    && left.FromMarker && right.FromMarker
                    && left.SourceWindowId != null
                    && right.SourceWindowId != null
                    && left.SourceWindowId == right.SourceWindowId;
                // Detects a facade terminal coinciding with a physical jamb, in either order.
                bool facadeTerminalDuplicate = (left != null && left.IsFacadeTerminal && right != null && right.PhysicalJamb)
                    || (right != null && right.IsFacadeTerminal && left != null && left.PhysicalJamb);
                bool sameStableReferenceTwice = SameStableReference(doc, left, right);
                // ZeroCause reports only the first match in a fixed priority: same stable
                // reference, then duplicate marker, then frame plus opening, then facade terminal.
                // It is Unknown when none apply.
                string zeroCause = "Unknown";
                if (sameStableReferenceTwice) zeroCause = "SameStableReferenceTwice";
                else if (duplicateOpeningMarker) zeroCause = "DuplicateOpeningMarker";
                else if (frameOpeningPair) zeroCause = "FramePlusOpeningReference";
                else if (facadeTerminalDuplicate) zeroCause = "FacadeTerminalCoincidentWithOpening";
                sb.AppendLine("ZeroCausedByFramePlusOpeningReference=" + (frameOpeningPair ? "yes" : "no"));
                sb.AppendLine("ZeroCausedByDuplicateOpeningMarker=" + (duplicateOpeningMarker ? "yes" : "no"));
                sb.AppendLine("ZeroCausedByFacadeTerminalCoincidentWithOpening=" + (facadeTerminalDuplicate ? "yes" : "no"));
                sb.AppendLine("ZeroCausedBySameStableReferenceTwice=" + (sameStableReferenceTwice ? "yes" : "no"));
                sb.AppendLine("ZeroCause=" + zeroCause);
            }

            sb.AppendLine();
            sb.AppendLine("WindowZeroSegmentsFound=" + zeroSegmentCount);
        }
        /// <summary>
        /// Writes one window's widths from three parameter sources: the instance width, the type
        /// width, and a type parameter looked up by the name "Rough Width". These appear beside its
        /// approximate family-geometry and authoritative stations in mm. Each parameter read has
        /// its own try, so a failure leaves only that value at 0; with no document or a non-family
        /// element, all three stay 0.
        /// </summary>
        private static void WriteWindowInvestigationRecord(Document doc, Candidate candidate, StringBuilder sb)
        {
            if (candidate == null || sb == null) return;
            long windowId = RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(candidate.Element);
            long hostId = candidate.HostId != null
                ? RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(candidate.HostId) : 0;
            string mark = "";
            double instanceWidthMm = 0.0;
            double typeWidthMm = 0.0;
            double roughWidthMm = 0.0;
            FamilyInstance fi = doc != null ? doc.GetElement(candidate.Element) as FamilyInstance : null;
            if (fi != null)
            {
                // The mark stays empty when the parameter is absent or has no string value.
                try { Parameter markParameter = fi.get_Parameter(BuiltInParameter.ALL_MODEL_MARK); mark = markParameter != null ? markParameter.AsString() ?? "" : ""; } catch { }
                try
                {
                    Parameter widthParameter = fi.get_Parameter(BuiltInParameter.FAMILY_WIDTH_PARAM);
                    // Parameter values are in feet and are multiplied by 304.8 without rounding,
                    // unlike the station values below.
                    if (widthParameter != null && widthParameter.HasValue) instanceWidthMm = widthParameter.AsDouble() * 304.8;
                }
                catch { }
                try
                {
                    ElementType windowType = doc.GetElement(fi.GetTypeId()) as ElementType;
                    if (windowType != null)
                    {
                        Parameter typeWidthParameter = windowType.get_Parameter(BuiltInParameter.FAMILY_WIDTH_PARAM);
                        if (typeWidthParameter != null && typeWidthParameter.HasValue) typeWidthMm = typeWidthParameter.AsDouble() * 304.8;
                        Parameter roughParameter = windowType.LookupParameter("Rough Width");
                        if (roughParameter != null && roughParameter.HasValue) roughWidthMm = roughParameter.AsDouble() * 304.8;
                    }
                }
                catch { }
            }
            // Stations are rounded to whole mm before subtracting, so each width is the difference
            // of two rounded ends.
            double familyEndpointStartMm = ToMillimeters(candidate.ApproxStartMm);
            double familyEndpointEndMm = ToMillimeters(candidate.ApproxEndMm);
            double familyGeometryWidthMm = familyEndpointEndMm - familyEndpointStartMm;
            double authoritativeStartMm = ToMillimeters(candidate.AuthStationStart);
            double authoritativeEndMm = ToMillimeters(candidate.AuthStationEnd);
            double authoritativeWidthMm = authoritativeEndMm - authoritativeStartMm;
            // Inflation is how much wider the family geometry is than the authoritative span. For
            // example, family 0.5–4.0 ft gives 152–1219 (1067 wide) and authoritative 0.6–3.9 ft
            // gives 183–1189 (1006 wide), so the inflation is 61.
            double frameInflationMm = Math.Abs(familyGeometryWidthMm) - Math.Abs(authoritativeWidthMm);
            // Marked as rejected only when a reference method is set, its name does not contain
            // "frame" in any case, and the widths differ by more than 1 mm. With a non-frame
            // method, the example above prints yes.
            bool frameGeometryRejected = !string.IsNullOrEmpty(candidate.ReferenceMethod) && candidate.ReferenceMethod.IndexOf("frame", StringComparison.OrdinalIgnoreCase) < 0 && Math.Abs(frameInflationMm) > 1.0;
            sb.AppendLine();
            sb.AppendLine("WindowId=" + windowId);
            sb.AppendLine("HostWallId=" + hostId);
            sb.AppendLine("WindowMark=" + mark);
            sb.AppendLine("InstanceWidthMm=" + instanceWidthMm.ToString("0.###", CultureInfo.InvariantCulture));
            sb.AppendLine("TypeWidthMm=" + typeWidthMm.ToString("0.###", CultureInfo.InvariantCulture));
            sb.AppendLine("RoughOpeningWidthMm=" + roughWidthMm.ToString("0.###", CultureInfo.InvariantCulture));
            sb.AppendLine("FamilyGeometryStartMm=" + familyEndpointStartMm.ToString("0.###", CultureInfo.InvariantCulture));
            sb.AppendLine("FamilyGeometryEndMm=" + familyEndpointEndMm.ToString("0.###", CultureInfo.InvariantCulture));
            sb.AppendLine("FamilyGeometryWidthMm=" + familyGeometryWidthMm.ToString("0.###", CultureInfo.InvariantCulture));
            sb.AppendLine("AuthoritativeStartMm=" + authoritativeStartMm.ToString("0.###", CultureInfo.InvariantCulture));
            sb.AppendLine("AuthoritativeEndMm=" + authoritativeEndMm.ToString("0.###", CultureInfo.InvariantCulture));
            sb.AppendLine("AuthoritativeWidthMm=" + authoritativeWidthMm.ToString("0.###", CultureInfo.InvariantCulture));
            sb.AppendLine("FrameInflationMm=" + frameInflationMm.ToString("0.###", CultureInfo.InvariantCulture));
            sb.AppendLine("FrameGeometryRejected=" + (frameGeometryRejected ? "yes" : "no"));
            sb.AppendLine("FinalReferenceMethodStart=" + candidate.ReferenceMethod);
            sb.AppendLine("FinalReferenceMethodEnd=" + candidate.ReferenceMethod);
        }
        /// <summary>
        /// Returns true when the element's category id value equals the built-in Windows category;
        /// a null document, id, element or category gives false.
        /// </summary>
        private static bool IsWindowElement(Document doc, ElementId elementId)
        {
            if (doc == null || elementId == null) return false;
            Element element = doc.GetElement(elementId);
            if (element == null || element.Category == null) return false;
            return element.Category != null
                && RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(element.Category.Id) == (long)BuiltInCategory.OST_Windows;
        }
        /// <summary>
        /// Classifies a marker by first match: the facade terminal flag, then the FromMarker flag,
        /// then the type of the referenced element (detail curve, wall, family instance), and
        /// finally the PhysicalJamb flag, else Unknown.
        /// </summary>
        private static string DescribeMarkerSourceKind(Document doc, DimensionReferenceMarker marker)
        {
            if (marker == null) return "Unknown";
            if (marker.IsFacadeTerminal) return "FacadeTerminal";
            if (marker.FromMarker) return "OpeningMarker";
            if (marker.Reference != null && doc != null)
            {
                Element element = doc.GetElement(marker.Reference.ElementId);
                // A reference to a detail curve is labelled as an opening marker even when
                // FromMarker is false.
                if (element is DetailCurve) return "OpeningMarker";
                if (element is Wall) return "HostFace";
                if (element is FamilyInstance) return "PhysicalJamb";
            }
            return marker.PhysicalJamb ? "PhysicalJamb" : "Unknown";
        }
    }
}
