/*
 * Turns opening punch candidates into one chained linear dimension in a plan view and writes
 * plain-text diagnostics about each stage. Candidates are filtered by
 * SelectDimensionReadyPunchesV4, expanded by BuildOpeningDimensionPointsV4 into a start and an end
 * point per punch, and thinned by DeduplicateOpeningDimensionPointsV4 on stable reference strings.
 * TryCreateOpeningEdgesDimensionV4 then turns the surviving references into a ReferenceArray and
 * creates the dimension. Stations are carried in feet and printed through FtToMmRoundV4. The
 * report file in the temp folder is meant to be reset once, then appended to for each side.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV2 : IExternalCommand
    {
        #region ===== Revit AI Plugin: Board Summary Report =====

        /// <summary>
        /// Builds the cluster section as key=value lines, with one block per cluster and a blank
        /// line after each; a null or empty list gives only the header and "(none)".
        /// </summary>
        private static string BuildOpeningDimensionClustersDiagnosticV4(
            List<OpeningDimGroupV4> clusters)
        {
            var sb = new StringBuilder();

            sb.AppendLine("OPENING DIMENSION CLUSTERS");
            sb.AppendLine("--------------------------");

            if (clusters == null || clusters.Count == 0)
            {
                sb.AppendLine("(none)");
                return sb.ToString();
            }

            for (int ci = 0; ci < clusters.Count; ci++)
            {
                OpeningDimGroupV4 c = clusters[ci];

                // clusterIndex is the position in this list, while depthGroupIndex comes from the
                // cluster's own GroupIndex, so the two can differ.
                sb.AppendLine("clusterIndex=" + ci);
                sb.AppendLine("depthGroupIndex=" + c.GroupIndex);
                sb.AppendLine("representativeDepthMm=" + FtToMmRoundV4(c.RepresentativeDepth));
                sb.AppendLine(
                    "clusterStartStationMm=" + FtToMmRoundV4(c.StartStation));
                sb.AppendLine(
                    "clusterEndStationMm=" + FtToMmRoundV4(c.EndStation));
                // A null Punches list is reported as a count of 0 and, below, as empty brackets
                // "[]".
                sb.AppendLine("punchCount=" + (c.Punches != null ? c.Punches.Count : 0));

                sb.Append("punchSourceElementIds=[");
                if (c.Punches != null)
                {
                    for (int pi = 0; pi < c.Punches.Count; pi++)
                    {
                        if (pi > 0) sb.Append(",");
                        // Ids are joined with commas and no spaces, for example two punches from
                        // elements 101 and 205 print as [101,205].
                        sb.Append(c.Punches[pi].SourceId);
                    }
                }
                sb.AppendLine("]");

                sb.AppendLine(
                    "continuousFacadeCoverage="
                    + (c.IsContinuous ? "yes" : "no"));

                sb.AppendLine();
            }

            return sb.ToString();
        }

        /// <summary>
        /// Writes into the caller's builder rather than returning a string; n points give n-1
        /// segments between neighbouring stations, and fewer than two points give "(none)" followed
        /// by a blank line.
        /// </summary>
        private static void AppendExpectedSegmentsForPointsV4(
            StringBuilder sb,
            List<OpeningDimPointV4> dedupPoints)
        {
            sb.AppendLine("EXPECTED DIMENSION SEGMENTS");
            sb.AppendLine("----------------------------");

            if (dedupPoints == null || dedupPoints.Count < 2)
            {
                sb.AppendLine("(none)");
                sb.AppendLine();
                return;
            }

            // Sorting makes each b-a length non-negative; stations 1.0, 4.0 and 7.5 ft give two
            // segments of 3.0 and 3.5 ft, and two equal stations give a zero-length segment.
            List<OpeningDimPointV4> sorted = dedupPoints
                .OrderBy(p => p.StationFt)
                .ToList();

            for (int i = 0; i < sorted.Count - 1; i++)
            {
                OpeningDimPointV4 a = sorted[i];
                OpeningDimPointV4 b = sorted[i + 1];

                sb.AppendLine("segmentIndex=" + i);
                sb.AppendLine(
                    "startStationMm=" + FtToMmRoundV4(a.StationFt));
                sb.AppendLine(
                    "endStationMm=" + FtToMmRoundV4(b.StationFt));
                sb.AppendLine(
                    "lengthMm="
                    + FtToMmRoundV4(b.StationFt - a.StationFt));
                sb.AppendLine(
                    "startSourceElementId=" + a.SourceElementId);
                sb.AppendLine(
                    "endSourceElementId=" + b.SourceElementId);
                sb.AppendLine();
            }
        }

        #endregion

        #region ===== Revit AI Plugin: Measured Punch and Dim Point Helpers =====

        // ── measured punches ─────────────────────────────────────────────────

        private static List<OpeningPunchCandidateV4> SelectDimensionReadyPunchesV4(
            Document doc,
            List<OpeningPunchCandidateV4> punches)
        {
            // A null input yields an empty list, never null, so callers can iterate the result
            // directly.
            var ready = new List<OpeningPunchCandidateV4>();
            if (punches == null) return ready;

            foreach (OpeningPunchCandidateV4 p in punches)
            {
                if (p == null) continue;
                if (!p.HasResolvedExactOpening) continue;
                if (!p.StationValidationPassed) continue;
                // Only a negative sill depth excludes a punch; a depth of exactly zero is kept.
                if (p.SillDepthFt < 0) continue;
                // Both edge references must pass the usability check, because each one becomes a
                // dimension point later.
                if (!IsUsablePunchReferenceV4(doc, p.StartRef)) continue;
                if (!IsUsablePunchReferenceV4(doc, p.EndRef)) continue;
                // Zero-length and inverted spans are dropped.
                if (p.Start >= p.End) continue;
                // The width must be strictly greater than OpeningPunchMinWidthFt; a punch exactly
                // at the minimum is excluded.
                if (p.Width <= OpeningPunchMinWidthFt) continue;

                ready.Add(p);
            }

            // Returned in ascending Start order, so later stages and reports see punches left to
            // right along the station axis.
            return ready.OrderBy(p => p.Start).ToList();
        }

        /// <summary>
        /// Each punch gives two points, so n ready punches give 2n raw points; two openings that
        /// share an edge produce two points at the same station, and these are not merged here.
        /// </summary>
        private static List<OpeningDimPointV4> BuildOpeningDimensionPointsV4(
            List<OpeningPunchCandidateV4> readyPunches)
        {
            var pts = new List<OpeningDimPointV4>();
            if (readyPunches == null) return pts;

            foreach (OpeningPunchCandidateV4 p in readyPunches)
            {
                if (p == null) continue;

                pts.Add(new OpeningDimPointV4
                {
                    StationFt       = p.Start,
                    Ref             = p.StartRef,
                    SourceElementId = p.SourceId,
                    PunchType       = p.Kind,
                    PointRole       = "opening-start"
                });

                pts.Add(new OpeningDimPointV4
                {
                    StationFt       = p.End,
                    Ref             = p.EndRef,
                    SourceElementId = p.SourceId,
                    PunchType       = p.Kind,
                    PointRole       = "opening-end"
                });
            }

            // OrderBy is stable, so points at equal stations keep their insertion order, for
            // example a punch's end point before the next punch's start point.
            return pts.OrderBy(p => p.StationFt).ToList();
        }

        /// <summary>
        /// Compares each incoming point against every point already kept, which is quadratic in the
        /// point count; the first point seen for a given reference wins.
        /// </summary>
        private static List<OpeningDimPointV4> DeduplicateOpeningDimensionPointsV4(
            Document doc,
            List<OpeningDimPointV4> points)
        {
            var out_ = new List<OpeningDimPointV4>();
            if (points == null || points.Count == 0) return out_;

            // Iterate in station order for deterministic dedup.
            foreach (OpeningDimPointV4 p in points.OrderBy(q => q.StationFt).ToList())
            {
                // Points without a reference are dropped here because they could not be added to a
                // dimension.
                if (p == null || p.Ref == null) continue;

                // When this string is null or empty, neither match below can fire, so such a point
                // is always kept.
                string sid = TryGetStableReferenceStringV4(doc, p.Ref);
                bool isDup = false;

                for (int i = 0; i < out_.Count; i++)
                {
                    OpeningDimPointV4 e   = out_[i];
                    string eSid = TryGetStableReferenceStringV4(doc, e.Ref);

                    // String match: exact same reference path.
                    if (!string.IsNullOrEmpty(sid)
                        && !string.IsNullOrEmpty(eSid)
                        && string.Equals(sid, eSid, StringComparison.Ordinal))
                    {
                        isDup = true;
                        break;
                    }

                    // Same-element near-station: two openings sharing a boundary edge.
                    if (Math.Abs(p.StationFt - e.StationFt) < OpeningDimPointDedupTolFt)
                    {
                        // Element identity is compared through the numeric values returned by
                        // GalroLiaElementIdCompat.GetValue, and both ElementIds must be non-null.
                        bool sameElem =
                            e.Ref != null
                            && p.Ref.ElementId   != null
                            && e.Ref.ElementId   != null
                            && GalroLiaElementIdCompat.GetValue(p.Ref.ElementId)
                               == GalroLiaElementIdCompat.GetValue(e.Ref.ElementId);

                        if (sameElem
                            && !string.IsNullOrEmpty(sid)
                            && !string.IsNullOrEmpty(eSid)
                            && string.Equals(sid, eSid, StringComparison.Ordinal))
                        {
                            isDup = true;
                            break;
                        }
                    }
                }

                // Because input is walked in station order, the kept copy of a duplicate is the
                // one at the lowest station.
                if (!isDup) out_.Add(p);
            }

            return out_;
        }

        /// <summary>
        /// Returns false with a reason for missing inputs, fewer than two points, fewer than two
        /// usable references, a null result or a thrown exception; on success openingsDim is set
        /// and failureReason stays null.
        /// </summary>
        private static bool TryCreateOpeningEdgesDimensionV4(
            Document doc,
            ViewPlan plan,
            Line openingsLine,
            List<OpeningDimPointV4> dedupPoints,
            DimensionType dimensionType,
            out Dimension openingsDim,
            out string failureReason)
        {
            // Both outputs are assigned first so every return path leaves them defined.
            openingsDim   = null;
            failureReason = null;

            if (doc == null || plan == null || openingsLine == null)
            {
                failureReason = "missing doc/plan/openingsLine";
                return false;
            }

            if (dedupPoints == null || dedupPoints.Count < 2)
            {
                failureReason = "need at least 2 deduplicated opening references";
                return false;
            }

            ReferenceArray refs = new ReferenceArray();
            // References are appended in ascending station order.
            List<OpeningDimPointV4> sorted = dedupPoints.OrderBy(p => p.StationFt).ToList();

            foreach (OpeningDimPointV4 p in sorted)
            {
                if (p == null || p.Ref == null) continue;
                // Usability is checked again because deduplication does not test it; a bad point
                // is skipped rather than failing the call, so three points with one unusable still
                // give two references.
                if (!IsUsablePunchReferenceV4(doc, p.Ref)) continue;
                refs.Append(p.Ref);
            }

            if (refs.Size < 2)
            {
                failureReason = "ReferenceArray has fewer than 2 usable references";
                return false;
            }

            // Exceptions from dimension creation are caught and their message becomes
            // failureReason, so callers get false rather than an exception.
            try
            {
                openingsDim = CreateLinearDimension(doc, plan, openingsLine, refs, dimensionType);
                if (openingsDim == null)
                {
                    failureReason = "NewDimension returned null";
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                failureReason = ex.Message;
                openingsDim   = null;
                return false;
            }
        }

        /// <summary>
        /// Lists every point sorted by station; a null PointRole or an unavailable stable reference
        /// string prints as an empty value.
        /// </summary>
        private static string BuildOpeningDimensionPointsDiagnosticV4(
            Document doc,
            List<OpeningDimPointV4> points)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("OPENING DIMENSION POINTS");
            sb.AppendLine("------------------------");

            if (points == null || points.Count == 0)
            {
                sb.AppendLine("(none)");
                return sb.ToString();
            }

            List<OpeningDimPointV4> sorted = points.OrderBy(p => p.StationFt).ToList();

            for (int i = 0; i < sorted.Count; i++)
            {
                OpeningDimPointV4 p = sorted[i];
                sb.AppendLine("index=" + i);
                sb.AppendLine("StationMm=" + FtToMmRoundV4(p.StationFt));
                sb.AppendLine("SourceElementId=" + p.SourceElementId);
                sb.AppendLine("PunchType=" + p.PunchType);
                sb.AppendLine("PointRole=" + (p.PointRole ?? string.Empty));
                sb.AppendLine("StableReference=" + (TryGetStableReferenceStringV4(doc, p.Ref) ?? string.Empty));
                sb.AppendLine();
            }

            return sb.ToString();
        }

        /// <summary>
        /// Summarises counts, treating null lists as 0, then lists expected segments like
        /// AppendExpectedSegmentsForPointsV4, except that the "(none)" case returns without a
        /// trailing blank line.
        /// </summary>
        private static string BuildOpeningDimensionResultDiagnosticV4(
            List<OpeningPunchCandidateV4> readyPunches,
            List<OpeningDimPointV4> rawPoints,
            List<OpeningDimPointV4> dedupPoints,
            bool dimensionCreated,
            long dimensionElementId,
            string failureReason)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("OPENING DIMENSION RESULT");
            sb.AppendLine("------------------------");
            sb.AppendLine("readyPunches=" + (readyPunches != null ? readyPunches.Count : 0));
            sb.AppendLine("rawReferencePoints=" + (rawPoints != null ? rawPoints.Count : 0));
            sb.AppendLine("deduplicatedReferencePoints=" + (dedupPoints != null ? dedupPoints.Count : 0));
            sb.AppendLine("dimensionCreated=" + (dimensionCreated ? "yes" : "no"));
            // The id is printed only when creation succeeded and the id is positive; otherwise
            // "none" is printed.
            sb.AppendLine("dimensionElementId=" + (dimensionCreated && dimensionElementId > 0 ? dimensionElementId.ToString() : "none"));
            sb.AppendLine("failureReason=" + (failureReason ?? string.Empty));
            sb.AppendLine();

            sb.AppendLine("EXPECTED DIMENSION SEGMENTS");
            sb.AppendLine("----------------------------");

            if (dedupPoints == null || dedupPoints.Count < 2)
            {
                sb.AppendLine("(none)");
                return sb.ToString();
            }

            List<OpeningDimPointV4> sorted = dedupPoints.OrderBy(p => p.StationFt).ToList();
            for (int i = 0; i < sorted.Count - 1; i++)
            {
                OpeningDimPointV4 a = sorted[i];
                OpeningDimPointV4 b = sorted[i + 1];

                sb.AppendLine("segmentIndex=" + i);
                sb.AppendLine("startStationMm=" + FtToMmRoundV4(a.StationFt));
                sb.AppendLine("endStationMm=" + FtToMmRoundV4(b.StationFt));
                sb.AppendLine("lengthMm=" + FtToMmRoundV4(b.StationFt - a.StationFt));
                sb.AppendLine("startSourceElementId=" + a.SourceElementId);
                sb.AppendLine("endSourceElementId=" + b.SourceElementId);
                sb.AppendLine();
            }

            return sb.ToString();
        }

        // ── V4 report file (overwrite + append) ───

        private static string GetOpeningPunchesV4ReportPath()
        {
            // The file sits in a RevitAIPlugin folder under the user's temp path, named by
            // OpeningPunchesV4ReportFileName.
            return Path.Combine(Path.GetTempPath(), "RevitAIPlugin", OpeningPunchesV4ReportFileName);
        }

        /// <summary>
        /// Overwrites any earlier report with a header and a local timestamp; it must run before
        /// the side appends, or their text lands after the previous run's content.
        /// </summary>
        private static void ResetOpeningPunchesV4ReportFile()
        {
            try
            {
                string path = GetOpeningPunchesV4ReportPath();
                string dir  = Path.GetDirectoryName(path);
                // The folder is created first because File.WriteAllText does not create missing
                // directories.
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                File.WriteAllText(path,
                    "Opening Engine V4 — Phase 2D (vertical boundary-edge stations)"
                    + Environment.NewLine
                    + "Generated: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                    + Environment.NewLine + Environment.NewLine);
            }
            catch { }
        }

        /// <summary>
        /// Appends one section, making sure it ends with a newline and then adding a blank
        /// separator line; a null section writes just two newlines.
        /// </summary>
        private static void AppendOpeningPunchesV4SideReport(string sideReport)
        {
            try
            {
                string path = GetOpeningPunchesV4ReportPath();
                string dir  = Path.GetDirectoryName(path);
                // The folder is created here too, in case the reset step failed or never ran.
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                File.AppendAllText(path, sideReport ?? string.Empty);
                // Text "A" becomes "A", a newline and a blank line, while text already ending in a
                // newline gets only the blank line.
                if (sideReport == null || !sideReport.EndsWith(Environment.NewLine))
                    File.AppendAllText(path, Environment.NewLine);
                File.AppendAllText(path, Environment.NewLine);
            }
            catch { }
        }

        #endregion
    }
}
