/*
 * Finds a fallback wall support at each end of a mono-pitch roof in a section view when the walls
 * already found to touch the roof do not cover both ends. TrySupplementMonoFaceBearingEndSupports
 * decides which ends still need a support and calls TryFindMonoFaceBearingWallAtEnd once per end.
 * That search scans every wall in the document and filters on section-plane crossing, U window and
 * nearest-face distance. It skips walls that already touch the roof, tests vertical support with a
 * probe line or the wall's base and top, and keeps the wall whose face is nearest the end. Every
 * decision is appended to a shared StringBuilder audit. Separate helpers diagnose physical
 * contact, screen plausible candidates and classify why a support is missing.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands
{
    public partial class RoofAICommand : IExternalCommand
    {
        /// <summary>Wall-to-roof end distance in feet using the nearest wall face (half width from <see cref="TryGetWallWidthMm"/>).</summary>
        private static bool TryGetMonoWallEndFaceDistanceFeet(Wall wall, double wallCenterU, double roofEndU, out double faceDistanceFeet, out double nearestFaceU)
        {
            // Before any check, the distance is MaxValue and the face is the centre, so a null
            // wall yields a distance that no zone test can pass.
            faceDistanceFeet = double.MaxValue;
            nearestFaceU = wallCenterU;
            if (wall == null) return false;

            double widthMm;
            if (!TryGetWallWidthMm(wall, out widthMm))
            {
                // When the width cannot be read, the centreline distance is reported but false is
                // returned; IsWallInsideMonoEndSupportZone ignores the return and uses this
                // centreline distance.
                faceDistanceFeet = Math.Abs(wallCenterU - roofEndU);
                return false;
            }

            // Example in mm: width 300 gives half 150; centre 1000 and roof end 1200 give faces
            // 850 and 1150, distances 350 and 50, so face 1150 at 50 mm is chosen.
            double halfFt = MmToFeet(0.5 * widthMm);
            double u1 = wallCenterU - halfFt;
            double u2 = wallCenterU + halfFt;
            double d1 = Math.Abs(u1 - roofEndU);
            double d2 = Math.Abs(u2 - roofEndU);
            // On a tie the lower-U face wins.
            if (d1 <= d2)
            {
                nearestFaceU = u1;
                faceDistanceFeet = d1;
            }
            else
            {
                nearestFaceU = u2;
                faceDistanceFeet = d2;
            }

            return true;
        }

        /// <summary>
        /// Mono support at a roof end: the nearest wall face lies within 600 mm of the roof end.
        /// </summary>
        private static bool IsWallInsideMonoEndSupportZone(Wall wall, double wallCenterU, double roofEndU)
        {
            double faceD, nearU;
            TryGetMonoWallEndFaceDistanceFeet(wall, wallCenterU, roofEndU, out faceD, out nearU);
            // The 1e-9 ft slack lets a face exactly 600 mm away pass despite floating-point
            // rounding; the distance may be the centreline fallback when the width is unknown.
            return faceD <= MmToFeet(600.0) + 1e-9;
        }

        /// <summary>Wall centreline U to roof end in mm.</summary>
        private static double MonoWallCentreDistanceToRoofEndMm(double wallCenterU, double roofEndU)
        {
            return FeetToMmTrace(Math.Abs(wallCenterU - roofEndU));
        }

        /// <summary>Smallest wall-face distance to roof end in mm using the wall half-width.</summary>
        private static double MonoWallFaceDistanceToRoofEndMm(Wall wall, double wallCenterU, double roofEndU)
        {
            double faceD, nearU;
            TryGetMonoWallEndFaceDistanceFeet(wall, wallCenterU, roofEndU, out faceD, out nearU);
            return FeetToMmTrace(faceD);
        }

        /// <summary>Wall face (U = centre ∓ halfWidth) closest to roof end in mm.</summary>
        private static double NearestWallFaceToRoofEndMm(double wallCenterUMm, double halfWidthMm, double roofEndUMm)
        {
            double u1 = wallCenterUMm - halfWidthMm;
            double u2 = wallCenterUMm + halfWidthMm;
            // Example: centre 1000, half width 150, end 1200 gives min(|850-1200|, |1150-1200|) =
            // 50.
            return Math.Min(Math.Abs(u1 - roofEndUMm), Math.Abs(u2 - roofEndUMm));
        }

        /// <summary>Abs(centre-offset-from-end - halfWidth): how centric a face-bearing geometry is relative to roof end.</summary>
        private static double CentricFaceBearingOffsetMm(double wallCenterUMm, double halfWidthMm, double roofEndUMm)
        {
            // Example: centre 150 mm from the end with half width 150 gives 0, meaning one face
            // sits exactly on the end; centre 400 mm away gives 250.
            return Math.Abs(Math.Abs(wallCenterUMm - roofEndUMm) - halfWidthMm);
        }

        /// <summary>
        /// face1Mm is always the lower-U face and face2Mm the higher, whatever side the roof end is
        /// on.
        /// </summary>
        private static void GetWallFaceStationUMm(double wallCenterUMm, double halfWidthMm, out double face1Mm, out double face2Mm)
        {
            face1Mm = wallCenterUMm - halfWidthMm;
            face2Mm = wallCenterUMm + halfWidthMm;
        }

        /// <summary>
        /// Casts a vertical probe at section station probeU through the wall and roof solids and
        /// accepts when their Z hit ranges overlap or are at most 600 mm apart. When a roof
        /// underside Z is given, the wall top must also reach it within the face-bearing tolerance.
        /// </summary>
        private static bool WallVerticalSupportsRoofAtProbeU(
            List<Solid> roofSolids,
            List<Solid> wallSolids,
            View view,
            XYZ origin,
            XYZ right,
            XYZ up,
            double probeU,
            double roofUndersideZ)
        {
            if (roofSolids == null || roofSolids.Count == 0 || wallSolids == null || wallSolids.Count == 0)
            {
                return false;
            }

            // The view direction is the section-plane normal; it is used to push probe endpoints
            // back onto the plane through origin.
            XYZ vdirEndProbe = view.ViewDirection.Normalize();

            Line probeLine = null;
            try
            {
                // The endpoints take X and Y from the station, and their Z is then forced to -5000
                // mm and +100000 mm, so the line spans any plausible building height.
                double zBelowFt = -MmToFeet(5000.0);
                double zAboveFt = MmToFeet(100000.0);
                XYZ cEndTop = origin + right * probeU + up * MmToFeet(50000.0);
                XYZ cEndBot = origin + right * probeU - up * MmToFeet(50000.0);
                cEndTop = new XYZ(cEndTop.X, cEndTop.Y, zAboveFt);
                cEndBot = new XYZ(cEndBot.X, cEndBot.Y, zBelowFt);
                // Subtracting the component along the view direction keeps both endpoints on the
                // section plane; if that direction has a Z component, this also shifts Z.
                cEndTop -= vdirEndProbe * ((cEndTop - origin).DotProduct(vdirEndProbe));
                cEndBot -= vdirEndProbe * ((cEndBot - origin).DotProduct(vdirEndProbe));
                // Line.CreateBound rejects near-zero lengths, so a line not longer than
                // MonoPickInsetBelowTopMm is never built and the test fails.
                if (cEndTop.DistanceTo(cEndBot) > MmToFeet(MonoPickInsetBelowTopMm))
                {
                    probeLine = Line.CreateBound(cEndBot, cEndTop);
                }
            }
            catch
            {
                // Any geometry exception means no support is reported rather than aborting the
                // search.
                return false;
            }

            if (probeLine == null)
            {
                return false;
            }

            double wzBot;
            double wzTop;
            // Both wall and roof must be hit by the probe; missing either one is a rejection.
            if (!TrySolidHitZRange(wallSolids, probeLine, out wzBot, out wzTop))
            {
                return false;
            }

            double rzBot;
            double rzTop;
            if (!TrySolidHitZRange(roofSolids, probeLine, out rzBot, out rzTop))
            {
                return false;
            }

            // A NaN underside (no lower trace) skips this height check entirely.
            if (!double.IsNaN(roofUndersideZ) && wzTop < roofUndersideZ - MmToFeet(MonoFaceBearingToleranceMm))
            {
                return false;
            }

            double edgeTol = MmToFeet(600.0);
            double vGap = 0.0;
            // Gap rule: wall below roof gives roof bottom minus wall top, roof below wall gives
            // the reverse, and overlapping ranges give 0. Example: wall top 3000 mm and roof
            // bottom 3400 mm give a 400 mm gap, which passes.
            if (wzTop < rzBot)
            {
                vGap = rzBot - wzTop;
            }
            else if (rzTop < wzBot)
            {
                vGap = wzBot - rzTop;
            }

            return vGap <= edgeTol;
        }

        /// <summary>
        /// Adds only a null-wall guard; the wall itself is not used by the probe, which relies on
        /// wallSolids.
        /// </summary>
        private static bool WallVerticalSupportsRoofAtStation(
            Wall wall,
            List<Solid> roofSolids,
            List<Solid> wallSolids,
            View view,
            XYZ origin,
            XYZ right,
            XYZ up,
            double wallU,
            double roofUndersideZ)
        {
            if (wall == null)
            {
                return false;
            }

            return WallVerticalSupportsRoofAtProbeU(roofSolids, wallSolids, view, origin, right, up, wallU, roofUndersideZ);
        }

        /// <summary>
        /// Height-only fallback: the wall top from TryGetWallWorldBaseTopZ must reach the roof
        /// underside within MonoFaceBearingToleranceMm. A NaN underside gives false because there
        /// is nothing to compare with.
        /// </summary>
        private static bool WallVerticalSupportsFaceBearingBBoxAtEnd(Wall wall, double roofUndersideZ)
        {
            if (wall == null || double.IsNaN(roofUndersideZ))
            {
                return false;
            }

            double bot;
            double top;
            if (!TryGetWallWorldBaseTopZ(wall, out bot, out top))
            {
                return false;
            }

            double tol = MmToFeet(MonoFaceBearingToleranceMm);
            return top >= roofUndersideZ - tol;
        }

        /// <summary>
        /// Adds face-bearing supports only for ends that the existing touching walls leave
        /// uncovered. At most one wall is added per end, and walls in existingTouching are never
        /// re-added.
        /// </summary>
        private void TrySupplementMonoFaceBearingEndSupports(
            Document doc,
            View view,
            Element roof,
            XYZ origin,
            XYZ right,
            XYZ up,
            double roofMinU,
            double roofMaxU,
            List<RoofAICommand.SupportWallCandidate> existingTouching,
            StringBuilder sb,
            out List<RoofAICommand.SupportWallCandidate> added)
        {
            // added is always a fresh list, even when inputs are null, so callers can read it
            // without a null check.
            added = new List<RoofAICommand.SupportWallCandidate>();
            if (doc == null || view == null || roof == null)
            {
                return;
            }

            // The fixed audit header states that existing contact and probe results are kept and
            // that this pass only supplements them.
            sb.AppendLine();
            sb.AppendLine("MONO FACE-BEARING FALLBACK AUDIT");
            sb.AppendLine("--------------------------------");
            sb.AppendLine("ExistingSolidContactAuthorityPreserved=yes");
            sb.AppendLine("ExistingProbeAuthorityPreserved=yes");
            sb.AppendLine("FaceBearingFallbackOnly=yes");
            sb.AppendLine("FaceBearingToleranceMm=" + MonoFaceBearingToleranceMm.ToString("0.###"));

            List<XYZ> lowerTrace;
            int ulc;
            int vlc;
            // A failed or under-two-point trace becomes null; the underside then samples as NaN,
            // the probe skips its height check and the bounding-box fallback always fails.
            if (!TryBuildLowerRoofSectionTrace(roof, view, out lowerTrace, out ulc, out vlc) || lowerTrace == null || lowerTrace.Count < 2)
            {
                lowerTrace = null;
            }

            // Existing support wall ids are excluded so the fallback cannot select a wall already
            // accepted.
            HashSet<long> exclude = new HashSet<long>();
            if (existingTouching != null)
            {
                for (int i = 0; i < existingTouching.Count; i++)
                {
                    exclude.Add(existingTouching[i].WallId);
                }
            }

            bool needMinEnd = true;
            bool needMaxEnd = true;
            // Only when there is exactly one existing support is the end nearer its centre treated
            // as covered; ties mark the min end covered. Example: roof U 0..6000 mm with a wall
            // centred at 500 mm gives 500 < 5500, so only the max end is searched. With zero or
            // several existing walls, both ends are searched.
            if (existingTouching != null && existingTouching.Count == 1)
            {
                double dMinU = Math.Abs(existingTouching[0].CenterU - roofMinU);
                double dMaxU = Math.Abs(existingTouching[0].CenterU - roofMaxU);
                if (dMinU <= dMaxU)
                {
                    needMinEnd = false;
                }
                else
                {
                    needMaxEnd = false;
                }
            }

            sb.AppendLine("NeedMinUEndFaceBearing=" + (needMinEnd ? "yes" : "no"));
            sb.AppendLine("NeedMaxUEndFaceBearing=" + (needMaxEnd ? "yes" : "no"));

            if (needMinEnd)
            {
                RoofAICommand.SupportWallCandidate faceMin;
                if (TryFindMonoFaceBearingWallAtEnd(
                    doc, view, roof, origin, right, up, roofMinU, roofMaxU, lowerTrace, exclude, isMinEnd: true, sb, out faceMin))
                {
                    added.Add(faceMin);
                    // The min-end winner is excluded so the max-end search cannot pick the same
                    // wall.
                    exclude.Add(faceMin.WallId);
                }

                // faceMin is null when nothing was found, because TryFindMonoFaceBearingWallAtEnd
                // sets best to null on entry.
                sb.AppendLine("FaceBearingWallsAddedForMinUEnd=" + (faceMin != null ? "1" : "0"));
            }

            if (needMaxEnd)
            {
                RoofAICommand.SupportWallCandidate faceMax;
                if (TryFindMonoFaceBearingWallAtEnd(
                    doc, view, roof, origin, right, up, roofMinU, roofMaxU, lowerTrace, exclude, isMinEnd: false, sb, out faceMax))
                {
                    added.Add(faceMax);
                }

                sb.AppendLine("FaceBearingWallsAddedForMaxUEnd=" + (faceMax != null ? "1" : "0"));
            }

            sb.AppendLine("FaceBearingWallsAdded=" + added.Count.ToString());
        }

        /// <summary>
        /// Scans all walls for the one whose nearest face lies within MonoFaceBearingToleranceMm of
        /// the chosen roof end, does not already touch the roof and passes a vertical support test.
        /// It writes a rejection block for walls failing only the vertical test and a selection
        /// block for the winner.
        /// </summary>
        private bool TryFindMonoFaceBearingWallAtEnd(
            Document doc,
            View view,
            Element roof,
            XYZ origin,
            XYZ right,
            XYZ up,
            double roofMinU,
            double roofMaxU,
            List<XYZ> lowerTrace,
            HashSet<long> excludeWallIds,
            bool isMinEnd,
            StringBuilder sb,
            out RoofAICommand.SupportWallCandidate best)
        {
            best = null;
            if (doc == null || view == null || roof == null)
            {
                return false;
            }

            // termMm is the opposite end, used to stop a wall being claimed by the wrong end.
            double roofEndU = isMinEnd ? roofMinU : roofMaxU;
            string roofEndLabel = isMinEnd ? "MinU" : "MaxU";
            double roofEndMm = FeetToMmTrace(roofEndU);
            double roofMinMm = FeetToMmTrace(roofMinU);
            double roofMaxMm = FeetToMmTrace(roofMaxU);
            double termMm = isMinEnd ? roofMaxMm : roofMinMm;

            // Without roof solids no probe is possible, so the search returns before writing any
            // per-end audit lines.
            List<Solid> roofSolids = CollectElementSolids(roof);
            if (roofSolids == null || roofSolids.Count == 0)
            {
                return false;
            }

            // The window spans the whole roof plus tolerance on both sides, not just this end; end
            // proximity is enforced later by the face-distance test.
            double tolFt = MmToFeet(MonoRoofSupportDomainTolMm);
            double endWindowMinFt = roofMinU - tolFt;
            double endWindowMaxFt = roofMaxU + tolFt;

            /* FaceBearingToleranceMm — allow face-before-end by at most this amount. */
            double faceBearingTolMm = MonoFaceBearingToleranceMm;

            RoofAICommand.SupportWallCandidate bestFn = null;
            double bestDistMm = double.MaxValue;

            // The underside Z is sampled at the end's U and is NaN when the lower trace is
            // missing.
            double roofUndersideZFaceBearing = TrySampleRoofUndersideZAtU(lowerTrace, origin, right, roofEndU);
            sb.AppendLine("FaceBearingSearchRoofEnd=" + roofEndLabel);
            sb.AppendLine("FaceBearingSearchRoofEndU=" + roofEndMm.ToString("0.###"));
            sb.AppendLine("FaceBasedEndOwnership=yes");
            sb.AppendLine("CentrelineEndZoneGateUsed=no");

            foreach (Wall wall in new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>())
            {
                if (wall == null)
                {
                    continue;
                }

                // The long id from GalroLiaElementIdCompat.GetValue is the key used by the
                // exclusion set and stored on the candidate.
                long wallLongId = GalroLiaElementIdCompat.GetValue(wall.Id);
                if (excludeWallIds != null && excludeWallIds.Contains(wallLongId))
                {
                    continue;
                }

                // Walls whose location does not cross the section plane within 75 mm are ignored.
                if (!WallLocationCrossesSectionPlane(wall, view, MmToFeet(75.0)))
                {
                    continue;
                }

                // The roof's mid U is passed as the last argument to TryGetWallCentreUInSection.
                double wallCenterU = TryGetWallCentreUInSection(wall, view, origin, right, 0.5 * (roofMinU + roofMaxU));
                if (wallCenterU < endWindowMinFt || wallCenterU > endWindowMaxFt)
                {
                    continue;
                }

                double widthMmProbe;
                // Face positions need the width, so walls without a readable width are skipped.
                if (!TryGetWallWidthMm(wall, out widthMmProbe))
                {
                    continue;
                }

                double halfWidthMmProbe = 0.5 * widthMmProbe;
                double wallCenterMm = FeetToMmTrace(wallCenterU);
                double distToRoofEndMmProbe;
                double nearestFaceUMmProbe;
                GetNearestWallFaceToTargetEnd(wallCenterMm, halfWidthMmProbe, roofEndMm, out nearestFaceUMmProbe, out distToRoofEndMmProbe);

                // This is the nearest-face distance to the opposite roof end, used for the
                // ownership check below.
                double nearestFaceToRoofEndMmProbe = NearestWallFaceToRoofEndMm(wallCenterMm, halfWidthMmProbe, termMm);
                if (distToRoofEndMmProbe > faceBearingTolMm)
                {
                    continue;
                }

                // A wall whose faces are nearer the opposite end (with 0.01 mm slack) is skipped.
                // Example: a face 50 mm from this end but 30 mm from the other end is left for the
                // other end.
                if (nearestFaceToRoofEndMmProbe + 0.01 < distToRoofEndMmProbe)
                {
                    continue;
                }

                // Wall solids are collected before the contact test but are used only by the
                // vertical probe.
                List<Solid> wallEls = CollectElementSolids(wall);
                bool physical = WallPhysicallyTouchesRoof(
                    wall, roofSolids, view, origin, right, up, wallCenterU);
                // Walls already touching the roof belong to the solid-contact path, so this
                // fallback skips them.
                if (physical)
                {
                    continue;
                }

                // The probe sits at the roof end rather than the wall centre, because the wall
                // face may stop short of the end within the tolerance.
                double probeUForBearing = isMinEnd ? roofMinU : roofMaxU;
                bool verticalOk = WallVerticalSupportsRoofAtProbeU(
                    roofSolids, wallEls, view, origin, right, up, probeUForBearing, roofUndersideZFaceBearing);
                if (!verticalOk)
                {
                    // If the probe fails, the wall's base/top heights get a second chance against
                    // the underside.
                    verticalOk = WallVerticalSupportsFaceBearingBBoxAtEnd(wall, roofUndersideZFaceBearing);
                }

                if (!verticalOk)
                {
                    // Only walls that passed every geometric filter but failed both vertical tests
                    // are logged, with an empty underside value when it is NaN.
                    sb.AppendLine("--- FACE BEARING REJECTED ---");
                    sb.AppendLine("WallId=" + wallLongId.ToString());
                    sb.AppendLine("RoofEnd=" + roofEndLabel);
                    sb.AppendLine("WallWidthMm=" + widthMmProbe.ToString("0.###"));
                    sb.AppendLine("WallCentreToRoofEndMm=" + Math.Abs(FeetToMmTrace(wallCenterU) - roofEndMm).ToString("0.###"));
                    sb.AppendLine("NearestWallFaceToRoofEndMm=" + distToRoofEndMmProbe.ToString("0.###"));
                    sb.AppendLine("NearestWallFaceU=" + nearestFaceUMmProbe.ToString("0.###"));
                    sb.AppendLine("VerticalSupportPassed=no");
                    sb.AppendLine("VerticalProbeU=" + FeetToMmTrace(probeUForBearing).ToString("0.###"));
                    sb.AppendLine("RoofUndersideAtEndMm=" + (double.IsNaN(roofUndersideZFaceBearing) ? "" : FeetToMmTrace(roofUndersideZFaceBearing).ToString("0.###")));
                    sb.AppendLine("FaceBearingAccepted=no");
                    continue;
                }

                double bot;
                double top;

                // The strict comparison keeps the first wall met at an equal distance, in
                // collector order.
                if (distToRoofEndMmProbe >= bestDistMm)
                {
                    continue;
                }

                // A wall without base/top heights is skipped without updating bestDistMm, so a
                // farther wall can still win.
                if (!TryGetWallWorldBaseTopZ(wall, out bot, out top))
                {
                    continue;
                }

                bestDistMm = distToRoofEndMmProbe;
                bestFn = new RoofAICommand.SupportWallCandidate();
                bestFn.Wall = wall;
                bestFn.WallId = wallLongId;
                bestFn.CenterU = wallCenterU;
                bestFn.BaseZ = bot;
                bestFn.TopZ = top;
                bestFn.InsideRoofDomain = true;
                bestFn.BearingAuthority = "FaceContactFallback";
                bestFn.FaceBearingRoofEnd = roofEndLabel;
                bestFn.NearestWallFaceToRoofEndMm = distToRoofEndMmProbe;
                FillWallConstraintDiagnostics(wall, bestFn);
            }

            if (bestFn == null)
            {
                return false;
            }

            best = bestFn;

            // The width is read again only for the selection log; face1 and face2 list both faces
            // in ascending U.
            double widthMm;
            TryGetWallWidthMm(best.Wall, out widthMm);
            double halfWidthMm2 = 0.5 * widthMm;
            double wallCenterMm2 = FeetToMmTrace(best.CenterU);
            GetWallFaceStationUMm(wallCenterMm2, halfWidthMm2, out double face1, out double face2);

            sb.AppendLine("--- FACE BEARING SELECTED ---");
            sb.AppendLine("RoofId=" + GalroLiaElementIdCompat.GetValue(roof.Id).ToString());
            sb.AppendLine("WallId=" + best.WallId.ToString());
            sb.AppendLine("RoofEnd=" + roofEndLabel);
            sb.AppendLine("WallWidthMm=" + widthMm.ToString("0.###"));
            sb.AppendLine("HalfWallWidthMm=" + halfWidthMm2.ToString("0.###"));
            sb.AppendLine("RoofEndU=" + roofEndMm.ToString("0.###"));
            sb.AppendLine("WallCenterU=" + wallCenterMm2.ToString("0.###"));
            sb.AppendLine("NearestWallFaceU1=" + face1.ToString("0.###"));
            sb.AppendLine("NearestWallFaceU2=" + face2.ToString("0.###"));
            sb.AppendLine("WallCentreToRoofEndMm=" + Math.Abs(wallCenterMm2 - roofEndMm).ToString("0.###"));
            sb.AppendLine("NearestWallFaceToRoofEndMm=" + best.NearestWallFaceToRoofEndMm.ToString("0.###"));
            sb.AppendLine("CentricFaceBearingOffsetMm=" + CentricFaceBearingOffsetMm(wallCenterMm2, halfWidthMm2, roofEndMm).ToString("0.###"));
            sb.AppendLine("VerticalSupportPassed=yes");
            sb.AppendLine("FaceBearingAccepted=yes");
            sb.AppendLine("BearingAuthority=FaceContactFallback");

            return true;
        }

        /// <summary>Distance in mm from the section plane to the nearer wall location endpoint, or 0 when the wall location crosses the plane.</summary>
        private static double GetWallSectionPlaneDistanceMm(Wall wall, View view)
        {
            if (wall == null || view == null)
            {
                return double.MaxValue;
            }

            try
            {
                LocationCurve lc = wall.Location as LocationCurve;
                if (lc == null || lc.Curve == null || !lc.Curve.IsBound)
                {
                    return double.MaxValue;
                }

                XYZ org = view.Origin;
                XYZ vdir = view.ViewDirection.Normalize();
                XYZ p0 = lc.Curve.GetEndPoint(0);
                XYZ p1 = lc.Curve.GetEndPoint(1);
                double d0 = (p0 - org).DotProduct(vdir);
                double d1 = (p1 - org).DotProduct(vdir);
                if (d0 * d1 <= 0.0)
                {
                    return 0.0;
                }

                return FeetToMmTrace(Math.Min(Math.Abs(d0), Math.Abs(d1)));
            }
            catch
            {
                return double.MaxValue;
            }
        }

        /// <summary>Axis-aligned bounding box overlap, with the first box inflated.</summary>
        private static bool ElementBoundingBoxesOverlap(Element a, Element b, double inflateFeet)
        {
            if (a == null || b == null)
            {
                return false;
            }

            try
            {
                // A null view argument asks for the model-space bounding box.
                BoundingBoxXYZ ba = a.get_BoundingBox(null);
                BoundingBoxXYZ bb = b.get_BoundingBox(null);
                if (ba == null || bb == null)
                {
                    return false;
                }

                double axMin = ba.Min.X - inflateFeet;
                double ayMin = ba.Min.Y - inflateFeet;
                double azMin = ba.Min.Z - inflateFeet;
                double axMax = ba.Max.X + inflateFeet;
                double ayMax = ba.Max.Y + inflateFeet;
                double azMax = ba.Max.Z + inflateFeet;

                double bxMin = bb.Min.X;
                double byMin = bb.Min.Y;
                double bzMin = bb.Min.Z;
                double bxMax = bb.Max.X;
                double byMax = bb.Max.Y;
                double bzMax = bb.Max.Z;

                return axMin <= bxMax && axMax >= bxMin
                    && ayMin <= byMax && ayMax >= byMin
                    && azMin <= bzMax && azMax >= bzMin;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Tests every pair of non-degenerate solids with a Boolean intersect and returns true at
        /// the first result whose volume exceeds 1e-9. Pairs that throw are treated as not
        /// intersecting.
        /// </summary>
        private static bool DetectSolidSolidIntersection(List<Solid> solidsA, List<Solid> solidsB)
        {
            if (solidsA == null || solidsB == null)
            {
                return false;
            }

            for (int i = 0; i < solidsA.Count; i++)
            {
                Solid sa = solidsA[i];
                if (sa == null || sa.Volume <= 1e-12)
                {
                    continue;
                }

                for (int j = 0; j < solidsB.Count; j++)
                {
                    Solid sb = solidsB[j];
                    if (sb == null || sb.Volume <= 1e-12)
                    {
                        continue;
                    }

                    try
                    {
                        Solid ix = BooleanOperationsUtils.ExecuteBooleanOperation(sa, sb, BooleanOperationsType.Intersect);
                        if (ix != null && ix.Volume > 1e-9)
                        {
                            return true;
                        }
                    }
                    catch
                    {
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Wall touches roof when the solids intersect, the vertical gap at the wall station is within 600 mm,
        /// or a 600 mm probe upwards from the wall top hits the roof.
        /// </summary>
        private static bool DiagnoseWallPhysicallyTouchesRoof(
            Wall wall,
            List<Solid> roofSolids,
            List<Solid> wallSolids,
            View view,
            XYZ origin,
            XYZ right,
            XYZ up,
            double wallU,
            out bool solidIntersectionDetected,
            out double verticalGapWallTopToRoofMm)
        {
            solidIntersectionDetected = false;
            verticalGapWallTopToRoofMm = double.MaxValue;

            if (wall == null || roofSolids == null || roofSolids.Count == 0 || wallSolids == null || wallSolids.Count == 0)
            {
                return false;
            }

            // An intersection reports a gap of 0 and skips both probes.
            solidIntersectionDetected = DetectSolidSolidIntersection(roofSolids, wallSolids);
            if (solidIntersectionDetected)
            {
                verticalGapWallTopToRoofMm = 0.0;
                return true;
            }

            XYZ vdir = view.ViewDirection.Normalize();
            Line probeLine = null;
            try
            {
                double zBelow = -MmToFeet(5000.0);
                double zAbove = MmToFeet(100000.0);
                XYZ top = origin + right * wallU + up * MmToFeet(50000.0);
                XYZ bot = origin + right * wallU - up * MmToFeet(50000.0);
                top = new XYZ(top.X, top.Y, zAbove);
                bot = new XYZ(bot.X, bot.Y, zBelow);
                top -= vdir * ((top - origin).DotProduct(vdir));
                bot -= vdir * ((bot - origin).DotProduct(vdir));
                if (top.DistanceTo(bot) > MmToFeet(MonoPickInsetBelowTopMm))
                {
                    probeLine = Line.CreateBound(bot, top);
                }
            }
            catch
            {
                return false;
            }

            if (probeLine == null)
            {
                return false;
            }

            double wzBot;
            double wzTop;
            if (!TrySolidHitZRange(wallSolids, probeLine, out wzBot, out wzTop))
            {
                return false;
            }

            double rzBot;
            double rzTop;
            if (!TrySolidHitZRange(roofSolids, probeLine, out rzBot, out rzTop))
            {
                return false;
            }

            double edgeVerticalTol = MmToFeet(600.0);
            double vGap = 0.0;
            if (wzTop < rzBot)
            {
                vGap = rzBot - wzTop;
            }
            else if (rzTop < wzBot)
            {
                vGap = wzBot - rzTop;
            }

            // The gap is recorded before the threshold so callers see the measured value even when
            // this test fails.
            verticalGapWallTopToRoofMm = FeetToMmTrace(vGap);
            if (vGap <= edgeVerticalTol)
            {
                return true;
            }

            try
            {
                // The upward probe starts at the wall top found by the first probe and is
                // projected onto the section plane.
                XYZ atTop = origin + right * wallU;
                atTop = new XYZ(atTop.X, atTop.Y, wzTop);
                atTop -= vdir * ((atTop - origin).DotProduct(vdir));
                XYZ upPt = new XYZ(atTop.X, atTop.Y, wzTop + MmToFeet(600.0));
                upPt -= vdir * ((upPt - origin).DotProduct(vdir));
                // The 1 mm guard stops Line.CreateBound from receiving a degenerate segment.
                if (atTop.DistanceTo(upPt) > MmToFeet(1.0))
                {
                    Line upProbe = Line.CreateBound(atTop, upPt);
                    double upZBot;
                    double upZTop;
                    if (TrySolidHitZRange(roofSolids, upProbe, out upZBot, out upZTop))
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }

            // Failing all tests, or any exception in the upward probe, leaves the result false.
            return false;
        }

        /// <summary>
        /// Projects the lower roof trace onto the section's U axis and linearly interpolates Z at
        /// wallU, clamping to the first or last Z outside the traced range. The segment search
        /// expects U to rise along the trace. Example: U 0 ft at Z 10 and U 10 ft at Z 12 give Z
        /// 10.5 at U 2.5.
        /// </summary>
        private static double TrySampleRoofUndersideZAtU(List<XYZ> lowerTrace, XYZ origin, XYZ right, double wallU)
        {
            if (lowerTrace == null || lowerTrace.Count == 0)
            {
                return double.NaN;
            }

            List<double> us = new List<double>();
            List<double> zs = new List<double>();
            for (int i = 0; i < lowerTrace.Count; i++)
            {
                XYZ p = lowerTrace[i];
                us.Add((p - origin).DotProduct(right));
                zs.Add(p.Z);
            }

            if (us.Count == 1)
            {
                return zs[0];
            }

            if (wallU <= us[0])
            {
                return zs[0];
            }

            if (wallU >= us[us.Count - 1])
            {
                return zs[zs.Count - 1];
            }

            for (int i = 0; i < us.Count - 1; i++)
            {
                if (wallU >= us[i] && wallU <= us[i + 1])
                {
                    double denom = us[i + 1] - us[i];
                    // A zero-length segment uses t = 0, returning the segment's first Z instead of
                    // dividing by zero.
                    double t = Math.Abs(denom) < 1e-12 ? 0.0 : (wallU - us[i]) / denom;
                    return zs[i] + t * (zs[i + 1] - zs[i]);
                }
            }

            // Reached when no consecutive pair brackets wallU.
            return zs[zs.Count - 1];
        }

        /// <summary>
        /// Accepts a wall if any of three loose tests passes: its location midpoint U is within
        /// 15000 mm of the roof's U range, its location is within 3000 mm of the section plane, or
        /// its box overlaps the roof box grown by 5000 mm.
        /// </summary>
        private bool IsPlausibleMonoSupportWallCandidate(
            Wall wall,
            Element roof,
            View view,
            XYZ origin,
            XYZ right,
            double roofMinU,
            double roofMaxU)
        {
            if (wall == null || roof == null)
            {
                return false;
            }

            // If the location is not a curve or evaluation throws, wallU stays 0.0 and is still
            // tested against the window.
            double wallU = 0.0;
            try
            {
                LocationCurve lc = wall.Location as LocationCurve;
                if (lc != null && lc.Curve != null)
                {
                    XYZ mid = lc.Curve.Evaluate(0.5, true);
                    XYZ midProj = ProjectPointToViewPlane(view, mid);
                    wallU = (midProj - origin).DotProduct(right);
                }
            }
            catch
            {
            }

            double endWindowToleranceFt = MmToFeet(15000.0);
            bool inU = wallU >= (roofMinU - endWindowToleranceFt) && wallU <= (roofMaxU + endWindowToleranceFt);
            if (inU)
            {
                return true;
            }

            double wallPlaneDist = GetWallSectionPlaneDistanceMm(wall, view);
            if (wallPlaneDist <= 3000.0)
            {
                return true;
            }

            return ElementBoundingBoxesOverlap(roof, wall, MmToFeet(5000.0));
        }

        /// <summary>
        /// Returns a one-letter code from ordered checks, with the first match winning. A null
        /// diagnostic gives "F", outside the section by more than 75 mm gives "D", outside the
        /// domain gives "E", and outside the missing end's zone gives "A".
        /// </summary>
        private static string ClassifyMissingSupportRootCause(RoofAICommand.SupportWallDiagnostic nearest, bool missingAtMinEnd)
        {
            if (nearest == null)
            {
                return "F";
            }

            if (!nearest.InsideSection && nearest.SectionDist > 75.0)
            {
                return "D";
            }

            if (!nearest.InsideDomain)
            {
                return "E";
            }

            bool endOk = missingAtMinEnd ? nearest.InMinZone : nearest.InMaxZone;
            if (!endOk)
            {
                return "A";
            }

            // A gap over 600 mm with the wall top below the roof underside gives "C". A
            // non-physical wall then gives "C" for a gap over 600 mm or "B" otherwise, and a
            // physical wall falls through to "G".
            if (nearest.GapMm > 600.0 && nearest.WallTopZmm + 0.01 < nearest.RoofUndersideZmm)
            {
                return "C";
            }

            if (!nearest.Physical)
            {
                if (nearest.GapMm > 600.0)
                {
                    return "C";
                }

                return "B";
            }

            return "G";
        }
    }
}
