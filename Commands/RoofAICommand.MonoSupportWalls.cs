/*
 * Audits the walls that could carry a monopitch roof and picks the support wall from a stack of
 * walls at one station. Positions are measured as U, the offset along the section's right axis
 * from origin. The audit runs a fixed chain of tests on each plausible wall and writes a labelled
 * block for it. It keeps each result so the nearest-end summary can find the walls closest to each
 * roof end and classify why the unsupported end has no support. WallPhysicallyTouchesRoof decides
 * contact with a solid intersection, then a vertical probe, then a short segment above the wall
 * top. For stacks, CollectStackedWallsAtU gathers walls near a station, ordered highest top first.
 * ClassifyWallsAgainstWallPlate must then set the flags that SelectHighestValidWallBelowPlate
 * reads.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAIPlugin.Shared;
using MonoWallSupportDiag = RevitAIPlugin.Commands.RoofAICommand.SupportWallDiagnostic;
using WallCandidate = RevitAIPlugin.Commands.RoofAICommand.SupportWallCandidate;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace RevitAIPlugin.Commands
{
    public partial class RoofAICommand : IExternalCommand
    {
        /// <summary>
        /// Writes one text block per plausible wall candidate, giving every measured quantity and
        /// the first test it failed, then appends the nearest-end summary. acceptedTouchingIds
        /// holds the ids already accepted as touching walls; a null set is treated as empty.
        /// </summary>
        private void AppendMonoPitchRejectedSupportWallAudit(
            StringBuilder sb,
            Document doc,
            View view,
            Element roof,
            XYZ origin,
            XYZ right,
            XYZ up,
            double roofMinU,
            double roofMaxU,
            double wallPlateDatumZ,
            HashSet<long> acceptedTouchingIds)
        {
            // With any of these null nothing at all is written, not even the header.
            if (sb == null || doc == null || view == null || roof == null) return;

            var roofId = GalroLiaElementIdCompat.GetValue(roof.Id);
            sb.AppendLine();
            sb.AppendLine("GALROLIA MONOPITCH REJECTED SUPPORT WALL AUDIT");
            sb.AppendLine("=================================================");
            sb.AppendLine("RoofId=" + roofId);
            // Internal lengths are in feet; FeetToMmTrace converts them to millimetres for the
            // trace, printed with at most three decimals.
            sb.AppendLine("RoofMinU=" + FeetToMmTrace(roofMinU).ToString("0.###"));
            sb.AppendLine("RoofMaxU=" + FeetToMmTrace(roofMaxU).ToString("0.###"));

            List<Solid> roofSolids = CollectElementSolids(roof);
            List<XYZ> lower;
            int ri1, ri2;
            // A failed trace or one with fewer than two points leaves lower null, so the later
            // underside sampling has no section polyline to read.
            if (!TryBuildLowerRoofSectionTrace(roof, view, out lower, out ri1, out ri2) || lower == null || lower.Count < 2)
                lower = null;

            // The roof's U span is widened by the same tolerance on both sides; with roofMinU 0,
            // roofMaxU 6000 mm and a tolerance T, a wall counts as inside for U in [-T, 6000+T].
            double domainTol = MmToFeet(MonoRoofSupportDomainTolMm);
            double domainMinU = roofMinU - domainTol;
            double domainMaxU = roofMaxU + domainTol;
            // Distance in millimetres that a wall's location may lie off the section plane and
            // still count as crossing it.
            double planeTolMm = 75.0;

            var diags = new List<MonoWallSupportDiag>();
            // Scans every wall in the document, not only those visible in the view; the
            // plausibility test does the narrowing.
            foreach (var wall in new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>())
            {
                if (wall == null) continue;
                // Walls rejected here never appear in the audit or the summary, so the summary
                // only ranks plausible candidates.
                if (!IsPlausibleMonoSupportWallCandidate(wall, roof, view, origin, right, roofMinU, roofMaxU))
                    continue;

                var wid = GalroLiaElementIdCompat.GetValue(wall.Id);
                // The roof's mid-span U is passed as the reference station for resolving the wall
                // centre.
                double wallCenterU = TryGetWallCentreUInSection(wall, view, origin, right, 0.5 * (roofMinU + roofMaxU));
                double baseZ = 0.0, topZ = 0.0;
                // baseZ and topZ hold meaning only when hasZ is true; otherwise they stay 0 and
                // are logged as blanks.
                bool hasZ = TryGetWallWorldBaseTopZ(wall, out baseZ, out topZ);
                bool crossesPlane = WallLocationCrossesSectionPlane(wall, view, MmToFeet(planeTolMm));
                double secDist = GetWallSectionPlaneDistanceMm(wall, view);
                bool insideDomain = wallCenterU >= domainMinU && wallCenterU <= domainMaxU;
                bool inMinZone = IsWallInsideMonoEndSupportZone(wall, wallCenterU, roofMinU);
                bool inMaxZone = IsWallInsideMonoEndSupportZone(wall, wallCenterU, roofMaxU);
                bool bbOverlap = ElementBoundingBoxesOverlap(roof, wall, 0.0);
                var wallSolids = CollectElementSolids(wall);

                double vertGapMm;
                bool solidHit;
                // Besides the verdict this yields whether a solid intersection was found and the
                // vertical gap in millimetres, both used to pick the rejection reason.
                bool physical = DiagnoseWallPhysicallyTouchesRoof(wall, roofSolids, wallSolids, view, origin, right, up, wallCenterU, out solidHit, out vertGapMm);

                double sampledZ = TrySampleRoofUndersideZAtU(lower, origin, right, wallCenterU);

                double sampledZmm = double.IsNaN(sampledZ) ? double.NaN : FeetToMmTrace(sampledZ);
                bool acceptedTouching = acceptedTouchingIds != null && acceptedTouchingIds.Contains(wid);

                // The ladder reports only the first failed test, in the order section plane, roof
                // domain, physical touch, elevation. A wall that misses the plane and lies outside
                // the domain is logged as SectionPlane only. Accepted walls keep an empty stage
                // and reason.
                string stage = "";
                string reason = "";
                if (acceptedTouching)
                {
                    stage = "";
                    reason = "";
                }
                else if (!crossesPlane)
                {
                    stage = "SectionPlane";
                    reason = "WallLocationDoesNotCrossSectionPlane";
                }
                else if (!insideDomain)
                {
                    stage = "RoofDomain";
                    reason = "WallUOutsideRoofSupportDomain";
                }
                else if (!physical)
                {
                    stage = "PhysicalTouch";
                    // With no solid hit and a gap over 600 mm, the reason depends on the wall top:
                    // 1 mm or more below the sampled underside gives
                    // VerticalGapExceedsSupportZone. With the underside at 3000 mm and the top at
                    // 2300 mm, the gap is 700 mm and the top is below 2999 mm.
                    if (!solidHit && vertGapMm > 600.0)
                    {
                        if (hasZ && !double.IsNaN(sampledZ) && topZ < sampledZ - MmToFeet(1.0))
                            reason = "VerticalGapExceedsSupportZone";
                        else
                            reason = "NoSolidOrProbeContact";
                    }
                    else if (!bbOverlap)
                        reason = "NoBoundingBoxOverlap";
                    else
                        reason = "WallPhysicallyTouchesRoof=no";
                }
                else if (!hasZ)
                {
                    stage = "WallElevation";
                    reason = "CouldNotResolveWallBaseTopZ";
                }
                else
                {
                    stage = "Other";
                    reason = "NotInAcceptedTouchingSet";
                }

                string wallTypeName = "";
                // Any exception while reading the type name leaves it empty rather than aborting
                // the audit.
                try
                {
                    wallTypeName = wall.WallType != null ? (wall.WallType.Name ?? "") : "";
                }
                catch { }

                // Z values and end distances are stored in millimetres, but WallLocU stays in feet
                // and is converted only when printed.
                var diag = new MonoWallSupportDiag
                {
                    RoofId = roofId,
                    WallId = wid,
                    WallTypeName = wallTypeName,
                    WallLocU = wallCenterU,
                    WallBaseZmm = hasZ ? FeetToMmTrace(baseZ) : double.NaN,
                    WallTopZmm = hasZ ? FeetToMmTrace(topZ) : double.NaN,
                    DistMinU = FeetToMmTrace(Math.Abs(wallCenterU - roofMinU)),
                    DistMaxU = FeetToMmTrace(Math.Abs(wallCenterU - roofMaxU)),
                    InsideSection = crossesPlane,
                    SectionDist = secDist,
                    InsideDomain = insideDomain,
                    InMinZone = inMinZone,
                    InMaxZone = inMaxZone,
                    RoofUndersideZmm = sampledZmm,
                    GapMm = vertGapMm,
                    BBOverlap = bbOverlap,
                    SolidHit = solidHit,
                    Physical = physical,
                    Accepted = acceptedTouching,
                    Stage = stage,
                    Reason = reason
                };
                // Kept for the summary, which ranks these records by their distances to each roof
                // end.
                diags.Add(diag);

                sb.AppendLine("--- WALL CANDIDATE ---");
                sb.AppendLine("RoofId=" + diag.RoofId);
                sb.AppendLine("WallId=" + diag.WallId);
                sb.AppendLine("WallType=" + diag.WallTypeName);
                sb.AppendLine("WallLocationU=" + FeetToMmTrace(diag.WallLocU).ToString("0.###"));
                sb.AppendLine("WallBaseZMm=" + (double.IsNaN(diag.WallBaseZmm) ? "" : diag.WallBaseZmm.ToString("0.###")));
                sb.AppendLine("WallTopZMm=" + (double.IsNaN(diag.WallTopZmm) ? "" : diag.WallTopZmm.ToString("0.###")));
                sb.AppendLine("DistanceFromRoofMinUMm=" + diag.DistMinU.ToString("0.###"));
                sb.AppendLine("DistanceFromRoofMaxUMm=" + diag.DistMaxU.ToString("0.###"));
                sb.AppendLine("InsideCurrentSection=" + (diag.InsideSection ? "yes" : "no"));
                sb.AppendLine("SectionPlaneDistanceMm=" + diag.SectionDist.ToString("0.###"));
                sb.AppendLine("InsideRoofDomain=" + (diag.InsideDomain ? "yes" : "no"));
                sb.AppendLine("InsideMinEndSupportZone=" + (diag.InMinZone ? "yes" : "no"));
                sb.AppendLine("InsideMaxEndSupportZone=" + (diag.InMaxZone ? "yes" : "no"));
                sb.AppendLine("RoofUndersideZAtWallMm=" + (double.IsNaN(diag.RoofUndersideZmm) ? "" : diag.RoofUndersideZmm.ToString("0.###")));
                // A gap at or above double.MaxValue means no gap was measured and is printed
                // blank.
                sb.AppendLine("VerticalGapWallTopToRoofMm=" + (diag.GapMm >= double.MaxValue ? "" : diag.GapMm.ToString("0.###")));
                sb.AppendLine("BoundingBoxesOverlap=" + (diag.BBOverlap ? "yes" : "no"));
                sb.AppendLine("SolidIntersectionDetected=" + (diag.SolidHit ? "yes" : "no"));
                sb.AppendLine("WallPhysicallyTouchesRoof=" + (diag.Physical ? "yes" : "no"));
                sb.AppendLine("AcceptedAsTouchingWall=" + (diag.Accepted ? "yes" : "no"));
                sb.AppendLine("RejectedStage=" + diag.Stage);
                sb.AppendLine("RejectedReason=" + diag.Reason);
            }

            // The summary receives every plausible wall, accepted ones included.
            AppendMonoPitchNearestEndSupportSummary(sb, roofId, roofMinU, roofMaxU, diags, acceptedTouchingIds);
        }

        /// <summary>
        /// Reports the nearest plausible wall to each roof end, then guesses which end lacks
        /// support and classifies the cause from the nearest non-accepted wall at that end.
        /// </summary>
        private static void AppendMonoPitchNearestEndSupportSummary(
            StringBuilder sb,
            long roofId,
            double roofMinU,
            double roofMaxU,
            List<MonoWallSupportDiag> diags,
            HashSet<long> acceptedTouchingIds)
        {
            // diags is read without a null check, so callers must pass a list, possibly empty.
            if (sb == null) return;

            MonoWallSupportDiag minCandidate = null;
            MonoWallSupportDiag maxCandidate = null;
            double bestMinDist = double.MaxValue;
            double bestMaxDist = double.MaxValue;
            // Strict less-than keeps the earliest wall on ties; an empty list leaves both
            // candidates null.
            for (int i = 0; i < diags.Count; i++)
            {
                var d = diags[i];
                if (d.DistMinU < bestMinDist)
                {
                    bestMinDist = d.DistMinU;
                    minCandidate = d;
                }
                if (d.DistMaxU < bestMaxDist)
                {
                    bestMaxDist = d.DistMaxU;
                    maxCandidate = d;
                }
            }

            MonoWallSupportDiag minAccepted = null;
            MonoWallSupportDiag maxAccepted = null;
            bestMinDist = double.MaxValue;
            bestMaxDist = double.MaxValue;
            // Same nearest search, but walls in the accepted set are skipped, so minAccepted and
            // maxAccepted hold the nearest non-accepted walls.
            for (int i = 0; i < diags.Count; i++)
            {
                var d = diags[i];
                if (acceptedTouchingIds != null && acceptedTouchingIds.Contains(d.WallId))
                    continue;
                if (d.DistMinU < bestMinDist)
                {
                    bestMinDist = d.DistMinU;
                    minAccepted = d;
                }
                if (d.DistMaxU < bestMaxDist)
                {
                    bestMaxDist = d.DistMaxU;
                    maxAccepted = d;
                }
            }

            sb.AppendLine();
            sb.AppendLine("NEAREST END SUPPORT SUMMARY RoofId=" + roofId);
            sb.AppendLine("MinUEnd=" + FeetToMmTrace(roofMinU).ToString("0.###"));
            sb.AppendLine("NearestWallToMinU=" + ( minCandidate != null ? minCandidate.WallId.ToString() : ""));
            sb.AppendLine("DistanceToMinUMm=" + ( minCandidate != null ? minCandidate.DistMinU.ToString("0.###") : ""));
            sb.AppendLine("TouchesRoof=" + ( minCandidate != null && minCandidate.Physical ? "yes" : "no"));
            // A rejected nearest wall prints its own reason, an accepted one prints empty, and no
            // wall at all prints NoCandidate.
            sb.AppendLine("RejectReason=" + (minCandidate != null && !minCandidate.Accepted ? minCandidate.Reason : (minCandidate != null && minCandidate.Accepted ? "" : "NoCandidate")));
            sb.AppendLine("MaxUEnd=" + FeetToMmTrace(roofMaxU).ToString("0.###"));
            sb.AppendLine("NearestWallToMaxU=" + (maxCandidate != null ? maxCandidate.WallId.ToString() : ""));
            sb.AppendLine("DistanceToMaxUMm=" + (maxCandidate != null ? maxCandidate.DistMaxU.ToString("0.###") : ""));
            sb.AppendLine("TouchesRoof=" + (maxCandidate != null && maxCandidate.Physical ? "yes" : "no"));
            sb.AppendLine("RejectReason=" + (maxCandidate != null && !maxCandidate.Accepted ? maxCandidate.Reason : (maxCandidate != null && maxCandidate.Accepted ? "" : "NoCandidate")));

            // Takes the first accepted wall in diags order; 0 stands for no accepted wall found.
            long acceptedWallId = 0L;
            double acceptedU = 0.0;
            if (acceptedTouchingIds != null && acceptedTouchingIds.Count > 0)
            {
                for (int i = 0; i < diags.Count; i++)
                {
                    if (acceptedTouchingIds.Contains(diags[i].WallId))
                    {
                        acceptedWallId = diags[i].WallId;
                        acceptedU = diags[i].WallLocU;
                        break;
                    }
                }
            }

            // The missing end is the one farther from the accepted wall, with ties going to MinU.
            // With no accepted wall MinU is assumed. For a roof from 0 to 6000 mm and an accepted
            // wall at 5800 mm, distToMin 5800 is at least distToMax 200, so MinU is missing.
            bool missingMinEnd = true;
            if (acceptedWallId != 0L)
            {
                double distToMin = FeetToMmTrace(Math.Abs(acceptedU - roofMinU));
                double distToMax = FeetToMmTrace(Math.Abs(acceptedU - roofMaxU));
                missingMinEnd = distToMin >= distToMax;
            }

            // The opposite candidate is the nearest non-accepted wall to the missing end, or null
            // when every plausible wall is accepted.
            var missingEndDiag = missingMinEnd ? minAccepted : maxAccepted;
            string missingEndLabel = missingMinEnd ? "MinU" : "MaxU";
            double missingDist = missingEndDiag != null
                ? (missingMinEnd ? missingEndDiag.DistMinU : missingEndDiag.DistMaxU)
                : double.NaN;
            // The returned category letter drives every yes/no flag below; letters outside the
            // listed ones leave all flags at no.
            string rootCat = ClassifyMissingSupportRootCause(missingEndDiag, missingMinEnd);
            string rid = "Roof" + roofId;
            sb.AppendLine();
            sb.AppendLine("OPPOSITE END CANDIDATE " + rid);
            sb.AppendLine("MissingEnd=" + missingEndLabel);
            sb.AppendLine("AcceptedWallId=" + acceptedWallId);
            sb.AppendLine(rid + "OppositeCandidateWallId=" + (missingEndDiag != null ? missingEndDiag.WallId.ToString() : ""));
            sb.AppendLine(rid + "OppositeCandidateDistanceFromEndMm=" + (double.IsNaN(missingDist) ? "" : missingDist.ToString("0.###")));
            sb.AppendLine(rid + "OppositeCandidateVerticalGapMm=" + (missingEndDiag != null && missingEndDiag.GapMm < double.MaxValue ? missingEndDiag.GapMm.ToString("0.###") : ""));
            sb.AppendLine(rid + "OppositeCandidateTouchesRoof=" + (missingEndDiag != null && missingEndDiag.Physical ? "yes" : "no"));
            sb.AppendLine(rid + "OppositeCandidateRejectReason=" + (missingEndDiag != null && !missingEndDiag.Accepted ? missingEndDiag.Reason : (missingEndDiag != null && missingEndDiag.Accepted ? "AlreadyAccepted" : "NoCandidate")));
            sb.AppendLine(rid + "RootCauseCategory=" + rootCat);
            bool modelIssue = rootCat == "C" || rootCat == "F" || rootCat == "A";
            bool pluginIssue = rootCat == "D" || rootCat == "E" || rootCat == "G";
            // B is forced to a model issue with no plugin issue.
            if (rootCat == "B")
            {
                modelIssue = true;
                pluginIssue = false;
            }
            sb.AppendLine(rid + "ModelGeometryIssue=" + (modelIssue ? "yes" : "no"));
            sb.AppendLine(rid + "PluginResolverIssue=" + (pluginIssue ? "yes" : "no"));
            // Remedy flags by category: C means attaching the wall top, A or F moving or extending
            // the wall, A alone enlarging the 600 mm zone, D or E a tolerance change.
            sb.AppendLine(rid + "WouldAttachTopToRoofResolve=" + (rootCat == "C" ? "yes" : "no"));
            sb.AppendLine(rid + "WouldMovingExtendingWallResolve=" + (rootCat == "A" || rootCat == "F" ? "yes" : "no"));
            sb.AppendLine(rid + "WouldIncreasing600mmZoneResolve=" + (rootCat == "A" ? "yes" : "no"));
            sb.AppendLine(rid + "WouldToleranceChangeResolve=" + (rootCat == "D" || rootCat == "E" ? "yes" : "no"));
            // These four lines are written unconditionally with fixed values.
            sb.AppendLine("ProductionRoofBehaviorChanged=no");
            sb.AppendLine("RoofAlgorithmsChanged=no");
            sb.AppendLine("GeometryCreated=no");
            sb.AppendLine("ThresholdsChanged=no");
        }

        /// <summary>
        /// For walls at the same station stack, prefer the upper member that terminates at the wall
        /// plate datum over a lower through-plate member.
        /// </summary>
        private static List<WallCandidate> ResolveSameEndTouchingAmbiguity(List<WallCandidate> touching, double wallPlateDatumZ)
        {
            // Null or empty input yields a new empty list, never null.
            if (touching == null || touching.Count == 0)
                return new List<WallCandidate>();

            // Walls are sorted by U and grouped from the left. Each cluster is anchored at its
            // first wall and takes later walls within stationTol of that anchor, not of the
            // previous wall. With a 50 mm tolerance, U values 0, 40 and 80 mm give clusters {0,
            // 40} and {80}.
            var stationTol = MmToFeet(MonoStackStationTolMm);
            var ordered = touching.OrderBy(x => x.U).ToList();
            var chosen = new List<WallCandidate>();
            int i = 0;
            while (i < ordered.Count)
            {
                var cluster = new List<WallCandidate>();
                cluster.Add(ordered[i]);
                int j = i + 1;
                while (j < ordered.Count
                    && Math.Abs(ordered[j].U - ordered[i].U) <= stationTol)
                {
                    cluster.Add(ordered[j]);
                    j++;
                }

                // A lone wall at its station passes through unchanged.
                if (cluster.Count == 1)
                {
                    chosen.Add(cluster[0]);
                }
                else
                {
                    WallCandidate prefer = null;
                    for (int k = 0; k < cluster.Count; k++)
                    {
                        var w = cluster[k];
                        // A wall qualifies when its base is no more than 40 mm above the plate
                        // datum and its top no less than 40 mm below it; among qualifiers the
                        // highest top wins. With a datum of 2400 mm, walls 0–2400 and 2410–3000
                        // both qualify, and the second is preferred for its 3000 mm top.
                        bool startsAtPlate = w.BaseZ <= wallPlateDatumZ + MmToFeet(40.0);
                        bool tilReachesPlate = w.TopZ >= wallPlateDatumZ - MmToFeet(40.0);
                        if (startsAtPlate && tilReachesPlate)
                        {
                            if (prefer == null || w.TopZ > prefer.TopZ)
                                prefer = w;
                        }
                    }

                    // When no wall meets the plate datum, the cluster's highest top is taken; the
                    // sort is stable, so ties keep the lowest-U wall.
                    if (prefer == null)
                    {
                        prefer = cluster.OrderByDescending(c => c.TopZ).First();
                    }

                    chosen.Add(prefer);
                }

                // Jumping to j puts each wall in exactly one cluster, so the result has one wall
                // per cluster in ascending U.
                i = j;
            }

            return chosen;
        }

        /// <summary>
        /// True only when the wall has solid volume overlapping a roof solid, or a vertical probe
        /// through the wall finds the roof body within the support gap.
        /// </summary>
        private bool WallPhysicallyTouchesRoof(
            Wall wall,
            List<Solid> roofSolids,
            View view,
            XYZ origin,
            XYZ right,
            XYZ up,
            double wallU)
        {
            // No roof solids, or a wall with no solid volume, counts as not touching.
            if (wall == null || roofSolids == null || roofSolids.Count == 0)
                return false;

            var wallSolids = CollectElementSolids(wall);
            if (wallSolids == null || wallSolids.Count == 0)
                return false;

            // First test: a Boolean intersection of every roof solid with every wall solid. Any
            // result above 1e-9 cubic feet is contact, and a pair whose Boolean operation throws
            // is skipped.
            for (int r = 0; r < roofSolids.Count; r++)
            {
                Solid roofSolid = roofSolids[r];
                if (roofSolid == null || roofSolid.Volume <= 1e-12)
                    continue;

                for (int w = 0; w < wallSolids.Count; w++)
                {
                    Solid wallSolid = wallSolids[w];
                    if (wallSolid == null || wallSolid.Volume <= 1e-12)
                        continue;
                    try
                    {
                        Solid intersection = BooleanOperationsUtils.ExecuteBooleanOperation(
                            roofSolid, wallSolid, BooleanOperationsType.Intersect);
                        if (intersection != null && intersection.Volume > 1e-9)
                            return true;
                    }
                    catch { }
                }
            }

            // Second test: a line at station wallU running from -5000 mm to 100000 mm absolute Z.
            // Subtracting each end's view-direction component moves it into the plane through
            // origin normal to the view direction.
            var viewDir = view.ViewDirection.Normalize();
            Line probe = null;
            try
            {
                double minZ = -MmToFeet(5000.0);
                double maxZ = MmToFeet(100000.0);
                XYZ pTop = origin + right * wallU + up * MmToFeet(50000.0);
                XYZ pBot = origin + right * wallU - up * MmToFeet(50000.0);
                pTop = new XYZ(pTop.X, pTop.Y, maxZ);
                pBot = new XYZ(pBot.X, pBot.Y, minZ);
                pTop = pTop - viewDir * (pTop - origin).DotProduct(viewDir);
                pBot = pBot - viewDir * (pBot - origin).DotProduct(viewDir);
                // A probe no longer than MonoPickInsetBelowTopMm is not built, and the method then
                // returns false.
                if (pTop.DistanceTo(pBot) > MmToFeet(MonoPickInsetBelowTopMm))
                    probe = Line.CreateBound(pBot, pTop);
            }
            catch
            {
                return false;
            }

            if (probe == null)
                return false;

            double wallZMin, wallZMax;
            // Both the wall and the roof must be hit by the probe, or contact is denied.
            if (!TrySolidHitZRange(wallSolids, probe, out wallZMin, out wallZMax))
                return false;

            double roofZMin, roofZMax;
            if (!TrySolidHitZRange(roofSolids, probe, out roofZMin, out roofZMax))
                return false;

            // Overlapping Z ranges give a gap of zero; otherwise the gap is the space between
            // them. A wall hit from 0 to 2700 mm and a roof hit from 3100 to 3300 mm give 400 mm,
            // within the 600 mm limit.
            double maxVerticalGap = MmToFeet(600.0);
            double verticalGap = 0.0;
            if (wallZMax < roofZMin)
                verticalGap = roofZMin - wallZMax;
            else if (roofZMax < wallZMin)
                verticalGap = wallZMin - roofZMax;

            if (verticalGap <= maxVerticalGap)
                return true;

            // Third test: a 600 mm segment rising from the wall's top hit at the same station,
            // projected into the section plane; any roof solid it crosses counts as contact.
            try
            {
                XYZ wallZpt = origin + right * wallU;
                wallZpt = new XYZ(wallZpt.X, wallZpt.Y, wallZMax);
                wallZpt = wallZpt - viewDir * (wallZpt - origin).DotProduct(viewDir);
                XYZ raisedPt = new XYZ(wallZpt.X, wallZpt.Y, wallZMax + MmToFeet(600.0));
                raisedPt = raisedPt - viewDir * (raisedPt - origin).DotProduct(viewDir);
                // Projection can shorten a vertical segment when the view direction has a vertical
                // part, so segments of 1 mm or less are skipped.
                if (wallZpt.DistanceTo(raisedPt) > MmToFeet(1.0))
                {
                    Line eaveCross = Line.CreateBound(wallZpt, raisedPt);
                    double ceZMin, ceZMax;
                    if (TrySolidHitZRange(roofSolids, eaveCross, out ceZMin, out ceZMax))
                        return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>Union vertical extent of solid hits along a probe line.</summary>
        private static bool TrySolidHitZRange(List<Solid> solids, Line probe, out double zMin, out double zMax)
        {
            // The sentinels make the first hit endpoint set both bounds; solids that cannot be
            // intersected are skipped.
            zMin = double.MaxValue;
            zMax = double.MinValue;
            if (solids == null || probe == null)
                return false;

            var opts = new SolidCurveIntersectionOptions();
            bool any = false;
            for (int i = 0; i < solids.Count; i++)
            {
                Solid s = solids[i];
                if (s == null || s.Volume <= 1e-12)
                    continue;
                try
                {
                    SolidCurveIntersection inter = s.IntersectWithCurve(probe, opts);
                    if (inter == null)
                        continue;
                    for (int k = 0; k < inter.SegmentCount; k++)
                    {
                        Curve seg = inter.GetCurveSegment(k);
                        if (seg == null || !seg.IsBound)
                            continue;
                        // Only bound segments count. The range is the union of every segment
                        // endpoint's Z over all solids, so gaps between separate hits are not
                        // reported.
                        any = true;
                        XYZ p0 = seg.GetEndPoint(0);
                        XYZ p1 = seg.GetEndPoint(1);
                        if (p0.Z < zMin) zMin = p0.Z;
                        if (p1.Z < zMin) zMin = p1.Z;
                        if (p0.Z > zMax) zMax = p0.Z;
                        if (p1.Z > zMax) zMax = p1.Z;
                    }
                }
                catch { }
            }

            // False unless at least one segment was found.
            return any && zMax >= zMin;
        }

        /// <summary>
        /// Gathers the element's solids from its geometry, without references or non-visible
        /// objects, keeping only those above 1e-12 cubic feet. On an exception it returns whatever
        /// was gathered before the failure, possibly an empty list.
        /// </summary>
        private List<Solid> CollectElementSolids(Element elem)
        {
            var solids = new List<Solid>();
            if (elem == null)
                return solids;
            try
            {
                var geomOpt = new Options { ComputeReferences = false, IncludeNonVisibleObjects = false };
                var geomElem = elem.get_Geometry(geomOpt);
                if (geomElem == null)
                    return solids;
                foreach (var sol in EnumerateSolidsRecursive(geomElem))
                {
                    if (sol != null && sol.Volume > 1e-12)
                        solids.Add(sol);
                }
            }
            catch { }

            return solids;
        }

        /// <summary>
        /// Adapt a selected monopitch stack wall (beam level) to a wall bearing pick tuple.
        /// </summary>
        private MonoWallBearingTuple SynthesizeMonoBeamLevelPick(
            View view,
            XYZ origin,
            XYZ right,
            WallCandidate selected,
            double beamLevelZ)
        {
            // Returns null without a selected wall or a view.
            if (selected == null || view == null)
                return null;

            double U = selected.U;
            double pickZ = beamLevelZ;
            var pickWorld = origin + right * U;
            pickWorld = new XYZ(pickWorld.X, pickWorld.Y, pickZ);
            // If projection throws, the unprojected point is used; either way Z is reset to the
            // beam level below so it stays exact.
            try
            {
                pickWorld = ProjectPointToViewPlane(view, pickWorld);
            }
            catch { }

            pickWorld = new XYZ(pickWorld.X, pickWorld.Y, pickZ);
            // The beam fits when the wall base is at most one purlin size above beam level and the
            // top at most 600 mm below it. For a beam level of 2400 mm, a wall from 0 to 2000 mm
            // fits because its top is above 1800 mm.
            bool nominalBeamFits = selected.BaseZ <= beamLevelZ + MmToFeet(PurlinSizeMm)
                && selected.TopZ >= beamLevelZ - MmToFeet(600.0);

            // SolidOverlap is always true and ProfileProxy always false here; BeamLevelOnWallSolid
            // mirrors nominalBeamFits.
            return new MonoWallBearingTuple
            {
                WallId = selected.WallId,
                U = U,
                Pick = pickWorld,
                BaseZ = selected.BaseZ,
                TopZ = selected.TopZ,
                SolidOverlap = true,
                ProfileProxy = false,
                NominalBeamFits = nominalBeamFits,
                BeamLevelOnWallSolid = nominalBeamFits
            };
        }

        private List<WallCandidate> CollectStackedWallsAtU(
            Document doc,
            View view,
            XYZ origin,
            XYZ right,
            XYZ up,
            double searchU)
        {
            // A null document or view gives an empty stack.
            var stack = new List<WallCandidate>();
            if (doc == null || view == null)
                return stack;

            // tolWide, the larger of the two tolerances, filters the first gathering pass; tol
            // decides final stack membership.
            double tol = MmToFeet(MonoStackStationTolMm);
            double tolWide = MmToFeet(Math.Max(MonoStackStationTolMm, MonoBearingSearchUTolMm));

            var viewDir = view.ViewDirection.Normalize();
            Line pickLine = null;
            // Built the same way as the probe in WallPhysicallyTouchesRoof; if it fails, pickLine
            // stays null and walls are kept only by crossing the section plane.
            try
            {
                double minZ = -MmToFeet(5000.0);
                double maxZ = MmToFeet(100000.0);
                XYZ pTop = origin + right * searchU + up * MmToFeet(50000.0);
                XYZ pBot = origin + right * searchU - up * MmToFeet(50000.0);
                pTop = new XYZ(pTop.X, pTop.Y, maxZ);
                pBot = new XYZ(pBot.X, pBot.Y, minZ);
                pTop = pTop - viewDir * (pTop - origin).DotProduct(viewDir);
                pBot = pBot - viewDir * (pBot - origin).DotProduct(viewDir);
                if (pTop.DistanceTo(pBot) > MmToFeet(MonoPickInsetBelowTopMm))
                    pickLine = Line.CreateBound(pBot, pTop);
            }
            catch { }

            // Skips a wall id already processed.
            var seen = new HashSet<long>();
            var geomCandidates = new List<WallCandidate>();
            foreach (var wall in new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>())
            {
                if (wall == null)
                    continue;
                long wid = GalroLiaElementIdCompat.GetValue(wall.Id);
                if (!seen.Add(wid))
                    continue;

                double wallU = TryGetWallCentreUInSection(wall, view, origin, right, searchU);
                bool useCrossing = false;
                // A probe hit replaces the wall's U with the hit value; otherwise the wall's
                // location must cross the section plane within 75 mm, or the wall is dropped.
                if (pickLine != null && TryWallSolidHitVerticalProbe(wall, pickLine, origin, right, up, out _, out double hitNorm))
                {
                    useCrossing = true;
                    wallU = hitNorm;
                }
                if (!useCrossing)
                {
                    if (!WallLocationCrossesSectionPlane(wall, view, MmToFeet(75.0)))
                        continue;
                    useCrossing = true;
                }

                // A wall within 600 mm of the roof end by its end-face distance is kept even when
                // its U lies outside tolWide.
                TryGetMonoWallEndFaceDistanceFeet(wall, wallU, searchU, out double endDist, out _);
                bool atRoofEnd = endDist <= MmToFeet(600.0) + 1e-9;
                if (Math.Abs(wallU - searchU) > tolWide && !atRoofEnd)
                    continue;

                // Walls without a resolvable base and top Z are dropped.
                if (!TryGetWallWorldBaseTopZ(wall, out double baseZ, out double topZ))
                    continue;

                var cand = new WallCandidate
                {
                    Wall = wall,
                    WallId = GalroLiaElementIdCompat.GetValue(wall.Id),
                    U = wallU,
                    BaseZ = baseZ,
                    TopZ = topZ
                };
                FillWallConstraintDiagnostics(wall, cand);
                geomCandidates.Add(cand);
            }

            // Second pass with the narrower tolerance, again keeping walls near the roof end.
            for (int i = 0; i < geomCandidates.Count; i++)
            {
                TryGetMonoWallEndFaceDistanceFeet(geomCandidates[i].Wall, geomCandidates[i].U, searchU, out double endDist, out _);
                bool atRoofEnd = endDist <= MmToFeet(600.0) + 1e-9;
                if (Math.Abs(geomCandidates[i].U - searchU) <= tol || atRoofEnd)
                    stack.Add(geomCandidates[i]);
            }

            // If nothing passes but candidates exist, the stack falls back to the lowest-U
            // cluster. With a 50 mm tolerance and candidate U values 1000, 1030 and 1200 mm, the
            // stack is the walls at 1000 and 1030.
            if (stack.Count == 0 && geomCandidates.Count > 0)
            {
                geomCandidates = geomCandidates.OrderBy(c => c.U).ToList();
                double cluster0 = geomCandidates[0].U;
                for (int i = 0; i < geomCandidates.Count; i++)
                {
                    if (Math.Abs(geomCandidates[i].U - cluster0) <= tol)
                        stack.Add(geomCandidates[i]);
                }
            }

            // Highest top first; SelectHighestValidWallBelowPlate depends on this order.
            return stack.OrderByDescending(c => c.TopZ).ToList();
        }

        /// <summary>
        /// Sets each wall's plate flags and the first reason it fails, in the order base at or
        /// above the plate, top above the plate, too far below, base not below. WallPlateJoinMm is
        /// positive when the top is below the datum. With a 2400 mm datum, a 0–2350 wall is valid,
        /// a 2380–3000 wall starts at the plate, and a 0–1500 wall is 900 mm too low.
        /// </summary>
        private static void ClassifyWallsAgainstWallPlate(List<WallCandidate> stack, double wallPlateDatumZ)
        {
            if (stack == null)
                return;
            double tolPinned = MmToFeet(40.0);
            double tolBelow = MmToFeet(40.0);
            double maxGroundBase = MmToFeet(600.0);
            for (int i = 0; i < stack.Count; i++)
            {
                var w = stack[i];
                w.WallPlateJoinMm = FeetToMmTrace(wallPlateDatumZ - w.TopZ);
                w.StartsAtOrAbovePlate = w.BaseZ >= wallPlateDatumZ - tolPinned;
                w.TooFarBelowPlate = (wallPlateDatumZ - w.TopZ) > maxGroundBase;
                // A wall is marked as a rejected touching wall exactly when it starts at or above
                // the plate.
                w.RejectedTouchingWall = w.StartsAtOrAbovePlate;
                w.ValidSupportCandidate = false;
                w.RejectedSupportReason = "";
                if (w.StartsAtOrAbovePlate)
                {
                    w.RejectedSupportReason = "StartsAtOrAboveWallPlate";
                }
                else if (w.TopZ > wallPlateDatumZ + tolBelow)
                {
                    w.RejectedSupportReason = "WallTopAboveWallPlate";
                }
                else if (w.TooFarBelowPlate)
                {
                    w.RejectedSupportReason = "TooFarBelowWallPlateDatum";
                }
                else if (w.BaseZ >= wallPlateDatumZ)
                {
                    w.RejectedSupportReason = "WallBaseNotBelowWallPlate";
                }
                else
                {
                    w.ValidSupportCandidate = true;
                    w.RejectedSupportReason = "";
                }
            }
        }

        /// <summary>
        /// Returns the first valid, non-touching wall in list order, or null when none qualifies.
        /// The flags come from ClassifyWallsAgainstWallPlate, and the stack order from
        /// CollectStackedWallsAtU makes this the highest such wall.
        /// </summary>
        private static WallCandidate SelectHighestValidWallBelowPlate(List<WallCandidate> stack)
        {
            if (stack == null)
                return null;
            for (int i = 0; i < stack.Count; i++)
            {
                if (stack[i].ValidSupportCandidate && !stack[i].RejectedTouchingWall)
                    return stack[i];
            }
            return null;
        }
    }
}
