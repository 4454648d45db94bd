#if REVIT2024
extern alias R2024;
using RAPIUI = R2024.Autodesk.Revit.UI;
using RAPI   = R2024.Autodesk.Revit.DB;
using RAPIVIEW = R2024.Autodesk.Revit.DB;
#else
using RAPIUI = Autodesk.Revit.UI;
using RAPI = Autodesk.Revit.DB;
using RAPIVIEW = Autodesk.Revit.DB;
#endif
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using RevitAIPlugin.Shared;
using RevitAIPlugin.Strategies;
using BearingWallInfo = RevitAIPlugin.Commands.RoofAICommand.SupportWallCandidate;
using WallPickData = RevitAIPlugin.Commands.RoofAICommand.MonoWallBearingTuple;

namespace RevitAIPlugin.Commands
{
    public partial class RoofAICommand : RAPIUI.IExternalCommand
    {
        private bool TryResolveMonoEndLocalWallPlateDatumZ(
            RAPI.Document doc,
            RAPIVIEW.View view,
            RAPI.Element roof,
            RAPI.XYZ origin,
            RAPI.XYZ right,
            RAPI.XYZ up,
            double roofMinU,
            double roofMaxU,
            List<RAPI.XYZ> lowerTrace,
            StringBuilder audit,
            out double wallPlateDatumZ,
            out string source,
            out string nearestLevelName,
            out double nearestLevelElev)
        {
            wallPlateDatumZ = 0.0;
            source = "";
            nearestLevelName = "";
            nearestLevelElev = 0.0;
            if (doc == null || view == null)
                return false;
            if (audit != null)
            {
                audit.AppendLine();
                audit.AppendLine("MONO END-LOCAL WALL-PLATE FALLBACK AUDIT");
                audit.AppendLine("----------------------------------------");
                audit.AppendLine("ExistingGlobalDatumAuthoritySucceeded=no");
                audit.AppendLine("EndLocalWallPlateFallbackEntered=yes");
            }
            AppendEndLocalSupportWallTrace(doc, view, origin, right, up, roofMinU, roofMaxU, lowerTrace, audit);
            double uMin = TrySampleRoofUndersideZAtU(lowerTrace, origin, right, roofMinU);
            double uMax = TrySampleRoofUndersideZAtU(lowerTrace, origin, right, roofMaxU);
            if (double.IsNaN(uMin) || double.IsNaN(uMax))
            {
                if (audit != null)
                    audit.AppendLine("LowEaveLocalBearingFailureReason=LocalRoofUndersideUnavailable");
                return false;
            }
            bool minIsLower = uMin <= uMax + MmToFeet(1.0);
            double lowEaveUMin = minIsLower ? roofMinU : roofMaxU;
            string lowEaveEnd = minIsLower ? "MinU" : "MaxU";
            if (audit != null)
            {
                audit.AppendLine($"LowEaveEnd={lowEaveEnd}");
                audit.AppendLine($"LowEaveUndersideAtMinUMm={FeetToMmTrace(uMin):0.###}");
                audit.AppendLine($"LowEaveUndersideAtMaxUMm={FeetToMmTrace(uMax):0.###}");
            }
            if (!TryFindMonoEndZoneBearingWallAtEnd(
                    doc, view, roof, origin, right, up, roofMinU, roofMaxU, lowEaveUMin, lowerTrace,
                    out BearingWallInfo lowEaveSupportWall,
                    out double lowEaveBearingFaceMm,
                    out double lowEaveBearingCentreMm))
            {
                if (audit != null)
                {
                    audit.AppendLine("LowEaveBearingWallResolved=no");
                    audit.AppendLine("LowEaveLocalBearingFailureReason=NoLegitimateLowEaveBearingWall");
                }
                return false;
            }
            double bearingU = lowEaveSupportWall.CenterU;
            TryGetMonoWallEndFaceDistanceFeet(
                lowEaveSupportWall.Wall,
                lowEaveSupportWall.CenterU,
                lowEaveUMin,
                out _,
                out double faceU);
            if (!double.IsNaN(faceU))
                bearingU = faceU;
            double bearingUndersideZ = TrySampleRoofUndersideZAtU(lowerTrace, origin, right, bearingU);
            if (double.IsNaN(bearingUndersideZ))
            {
                if (audit != null)
                    audit.AppendLine("LowEaveLocalBearingFailureReason=LocalRoofUndersideUnavailable");
                return false;
            }
            double tol = MmToFeet(PurlinSizeMm);
            RAPI.Level matchingLevel = null;
            double bestLevelElev = double.MinValue;
            foreach (RAPI.Level level in new RAPI.FilteredElementCollector(doc).OfClass(typeof(RAPI.Level)).Cast<RAPI.Level>())
            {
                if (level == null)
                    continue;
                double elev = level.Elevation;
                if (Math.Abs(elev - bearingUndersideZ) > tol)
                    continue;
                if (elev <= bearingUndersideZ + tol && elev >= bestLevelElev)
                {
                    bestLevelElev = elev;
                    matchingLevel = level;
                }
            }
            if (matchingLevel == null)
            {
                if (audit != null)
                {
                    audit.AppendLine("LowEaveBearingWallResolved=yes");
                    audit.AppendLine($"LowBearingWallId={lowEaveSupportWall.WallIdValue}");
                    audit.AppendLine($"LowBearingLocalRoofUndersideMm={FeetToMmTrace(bearingUndersideZ):0.###}");
                    audit.AppendLine("MatchingLevel=");
                    audit.AppendLine("LowEaveLocalBearingFailureReason=NoLevelWithinTolerance");
                }
                return false;
            }
            wallPlateDatumZ = bestLevelElev;
            source = "LowEaveLocalBearingLevel";
            nearestLevelName = matchingLevel.Name ?? "";
            nearestLevelElev = bestLevelElev;
            double levelDiffMm = FeetToMmTrace(bearingUndersideZ - bestLevelElev);
            if (audit != null)
            {
                audit.AppendLine("LowEaveBearingWallResolved=yes");
                audit.AppendLine($"LowBearingWallId={lowEaveSupportWall.WallIdValue}");
                audit.AppendLine($"LowBearingCentreDistanceMm={lowEaveBearingCentreMm:0.###}");
                audit.AppendLine($"LowBearingFaceDistanceMm={lowEaveBearingFaceMm:0.###}");
                audit.AppendLine($"LowBearingInsideSupportZone={(lowEaveBearingFaceMm <= 600.01 ? "yes" : "no")}");
                audit.AppendLine($"LowBearingLocalRoofUndersideMm={FeetToMmTrace(bearingUndersideZ):0.###}");
                audit.AppendLine($"MatchingLevel={nearestLevelName}");
                audit.AppendLine($"MatchingLevelElevationMm={FeetToMmTrace(nearestLevelElev):0.###}");
                audit.AppendLine($"LevelDifferenceMm={levelDiffMm:0.###}");
                audit.AppendLine($"WallPlateDatumSource={source}");
                audit.AppendLine($"WallPlateDatumZMm={FeetToMmTrace(wallPlateDatumZ):0.###}");
            }
            return true;
        }

        private bool TryFindMonoEndZoneBearingWallAtEnd(
            RAPI.Document doc,
            RAPIVIEW.View view,
            RAPI.Element roof,
            RAPI.XYZ origin,
            RAPI.XYZ right,
            RAPI.XYZ up,
            double roofMinU,
            double roofMaxU,
            double roofEndU,
            List<RAPI.XYZ> lowerTrace,
            out BearingWallInfo best,
            out double bestFaceDistanceMm,
            out double bestCentreDistanceMm)
        {
            best = null;
            bestFaceDistanceMm = double.MaxValue;
            bestCentreDistanceMm = double.MaxValue;
            if (doc == null || view == null || roof == null)
                return false;
            List<RAPI.Solid> roofSolids = CollectElementSolids(roof);
            if (roofSolids == null || roofSolids.Count == 0)
                return false;
            double tol = MmToFeet(MonoRoofSupportDomainTolMm);
            double uMinDomain = roofMinU - tol;
            double uMaxDomain = roofMaxU + tol;
            double probeUndersideZ = TrySampleRoofUndersideZAtU(lowerTrace, origin, right, roofEndU);
            double bestDistance = double.MaxValue;
            foreach (RAPI.Wall wall in new RAPI.FilteredElementCollector(doc).OfClass(typeof(RAPI.Wall)).Cast<RAPI.Wall>())
            {
                if (wall == null || !WallLocationCrossesSectionPlane(wall, view, MmToFeet(75.0)))
                    continue;
                double centerU = TryGetWallCentreUInSection(wall, view, origin, right, 0.5 * (roofMinU + roofMaxU));
                if (centerU < uMinDomain || centerU > uMaxDomain)
                    continue;
                if (!IsWallInsideMonoEndSupportZone(wall, centerU, roofEndU))
                    continue;
                TryGetMonoWallEndFaceDistanceFeet(wall, centerU, roofEndU, out double faceDistanceFeet, out double faceU);
                List<RAPI.Solid> wallSolids = CollectElementSolids(wall);
                bool touches = WallPhysicallyTouchesRoof(wall, roofSolids, view, origin, right, up, faceU);
                if (!touches)
                    touches = WallVerticalSupportsRoofAtProbeU(
                        roofSolids,
                        wallSolids,
                        view,
                        origin,
                        right,
                        up,
                        faceU,
                        probeUndersideZ);
                if (!touches)
                    continue;
                if (faceDistanceFeet >= bestDistance)
                    continue;
                if (!TryGetWallWorldBaseTopZ(wall, out double baseZ, out double topZ))
                    continue;
                bestDistance = faceDistanceFeet;
                bestFaceDistanceMm = FeetToMmTrace(faceDistanceFeet);
                bestCentreDistanceMm = MonoWallCentreDistanceToRoofEndMm(centerU, roofEndU);
                best = new BearingWallInfo {
                    Wall = wall,
                    WallIdValue = GalroLiaElementIdCompat.GetValue(((RAPI.Element)wall).Id),
                    CenterU = centerU,
                    BaseZFeet = baseZ,
                    TopZFeet = topZ,
                    InsideRoofDomain = true,
                    BearingAuthority = "EndZoneFaceOwnership"
                };
                FillWallConstraintDiagnostics(wall, best);
            }
            return best != null;
        }

        private void TrySupplementMonoEndZoneSupportWalls(
            RAPI.Document doc,
            RAPIVIEW.View view,
            RAPI.Element roof,
            RAPI.XYZ origin,
            RAPI.XYZ right,
            RAPI.XYZ up,
            double roofMinU,
            double roofMaxU,
            List<BearingWallInfo> existingTouching,
            StringBuilder sb,
            out List<BearingWallInfo> added)
        {
            added = new List<BearingWallInfo>();
            if (doc == null || view == null || roof == null)
                return;
            sb.AppendLine();
            sb.AppendLine("MONO END-ZONE FACE OWNERSHIP AUDIT");
            sb.AppendLine("-----------------------------------");
            sb.AppendLine("FaceBasedEndOwnership=yes");
            sb.AppendLine("CentrelineEndZoneGateUsed=no");
            sb.AppendLine($"MaxSupportZoneDepthMm={MonoMaxSupportZoneDepthMm:0.###}");
            if (!TryBuildLowerRoofSectionTrace(roof, view, out List<RAPI.XYZ> lowerTrace, out _, out _) ||
                lowerTrace == null ||
                lowerTrace.Count < 2)
                lowerTrace = null;
            HashSet<long> existingIds = new HashSet<long>();
            if (existingTouching != null)
            {
                for (int i = 0; i < existingTouching.Count; i++)
                    existingIds.Add(existingTouching[i].WallIdValue);
            }
            bool lookForLow = true;
            bool lookForHigh = true;
            if (existingTouching != null && existingTouching.Count == 1)
            {
                double lowerDist = MonoWallFaceDistanceToRoofEndMm(existingTouching[0].Wall, existingTouching[0].CenterU, roofMinU);
                double higherDist = MonoWallFaceDistanceToRoofEndMm(existingTouching[0].Wall, existingTouching[0].CenterU, roofMaxU);
                if (lowerDist <= higherDist)
                    lookForLow = false;
                else
                    lookForHigh = false;
            }
            if (lookForLow && TryFindMonoEndZoneBearingWallAtEnd(
                    doc, view, roof, origin, right, up, roofMinU, roofMaxU, roofMinU, lowerTrace,
                    out BearingWallInfo lowRoofEndSupport,
                    out double lowFaceMm,
                    out double lowCentreMm)
                && lowRoofEndSupport != null
                && !existingIds.Contains(lowRoofEndSupport.WallIdValue))
            {
                added.Add(lowRoofEndSupport);
                existingIds.Add(lowRoofEndSupport.WallIdValue);
                sb.AppendLine($"LowBearingWallId={lowRoofEndSupport.WallIdValue}");
                sb.AppendLine($"LowBearingCentreDistanceMm={lowCentreMm:0.###}");
                sb.AppendLine($"LowBearingFaceDistanceMm={lowFaceMm:0.###}");
                sb.AppendLine($"LowBearingInsideSupportZone={(lowFaceMm <= 600.01 ? "yes" : "no")}");
            }
            if (lookForHigh && TryFindMonoEndZoneBearingWallAtEnd(
                    doc, view, roof, origin, right, up, roofMinU, roofMaxU, roofMaxU, lowerTrace,
                    out BearingWallInfo highRoofEndSupport,
                    out double highFaceMm,
                    out double highCentreMm)
                && highRoofEndSupport != null
                && !existingIds.Contains(highRoofEndSupport.WallIdValue))
            {
                added.Add(highRoofEndSupport);
                existingIds.Add(highRoofEndSupport.WallIdValue);
                sb.AppendLine($"HighBearingWallId={highRoofEndSupport.WallIdValue}");
                sb.AppendLine($"HighBearingCentreDistanceMm={highCentreMm:0.###}");
                sb.AppendLine($"HighBearingFaceDistanceMm={highFaceMm:0.###}");
                sb.AppendLine($"HighBearingInsideSupportZone={(highFaceMm <= 600.01 ? "yes" : "no")}");
            }
            sb.AppendLine($"EndZoneSupportWallsAdded={added.Count}");
        }

        private bool TryResolveMonoWallPlateDatumZ(
            RAPI.Document doc,
            RAPIVIEW.View view,
            RAPI.Element roof,
            RAPI.XYZ origin,
            RAPI.XYZ right,
            RAPI.XYZ up,
            double roofMinU,
            double roofMaxU,
            double lowestRoofUndersideZ,
            List<RAPI.XYZ> lowerTrace,
            StringBuilder datumAudit,
            out double wallPlateDatumZ,
            out string source,
            out string nearestLevelName,
            out double nearestLevelElev)
        {
            wallPlateDatumZ = 0.0;
            source = "";
            nearestLevelName = "";
            nearestLevelElev = 0.0;
            if (doc == null)
                return false;
            double purlinFt = MmToFeet(PurlinSizeMm);
            double maxBelowUnderside = MmToFeet(2500.0);
            RAPI.Level bestLevel = null;
            double bestElev = double.MinValue;
            foreach (RAPI.Level level in new RAPI.FilteredElementCollector(doc).OfClass(typeof(RAPI.Level)).Cast<RAPI.Level>())
            {
                if (level == null)
                    continue;
                double z = level.Elevation;
                if (z > lowestRoofUndersideZ + purlinFt)
                    continue;
                if (lowestRoofUndersideZ - z > maxBelowUnderside)
                    continue;
                if (z >= bestElev)
                {
                    bestElev = z;
                    bestLevel = level;
                }
            }
            if (bestLevel != null)
            {
                wallPlateDatumZ = bestElev;
                source = "Level";
                nearestLevelName = bestLevel.Name ?? "";
                nearestLevelElev = bestElev;
                if (datumAudit != null)
                {
                    datumAudit.AppendLine("ExistingGlobalDatumAuthoritySucceeded=yes");
                    datumAudit.AppendLine("EndLocalWallPlateFallbackEntered=no");
                }
                return true;
            }
            List<BearingWallInfo> uMin = CollectStackedWallsAtU(doc, view, origin, right, up, roofMinU);
            List<BearingWallInfo> uMax = CollectStackedWallsAtU(doc, view, origin, right, up, roofMaxU);
            if (uMin == null || uMin.Count == 0)
            {
                if (uMax == null || uMax.Count == 0)
                    return TryResolveMonoEndLocalWallPlateDatumZ(
                        doc, view, roof, origin, right, up, roofMinU, roofMaxU, lowerTrace, datumAudit,
                        out wallPlateDatumZ, out source, out nearestLevelName, out nearestLevelElev);
            }
            List<double> sharedCandidates = new List<double>();
            AppendWallPlateClusterCandidates(uMin, lowestRoofUndersideZ, sharedCandidates);
            AppendWallPlateClusterCandidates(uMax, lowestRoofUndersideZ, sharedCandidates);
            if (sharedCandidates.Count == 0)
                return TryResolveMonoEndLocalWallPlateDatumZ(
                    doc, view, roof, origin, right, up, roofMinU, roofMaxU, lowerTrace, datumAudit,
                    out wallPlateDatumZ, out source, out nearestLevelName, out nearestLevelElev);
            double sharedTol = MmToFeet(80.0);
            double bestSharedBase = double.MinValue;
            for (int i = 0; i < sharedCandidates.Count; i++)
            {
                double cz = sharedCandidates[i];
                if (cz > lowestRoofUndersideZ + MmToFeet(100.0))
                    continue;
                if (lowestRoofUndersideZ - cz > MmToFeet(1500.0))
                    continue;
                bool atMin = StackHasElevationNear(uMin, cz, sharedTol);
                bool atMax = StackHasElevationNear(uMax, cz, sharedTol);
                if (atMin && atMax && cz > bestSharedBase)
                    bestSharedBase = cz;
            }
            double bestFallbackBase = double.MinValue;
            for (int i = 0; i < sharedCandidates.Count; i++)
            {
                double cz = sharedCandidates[i];
                if (cz > lowestRoofUndersideZ + MmToFeet(100.0))
                    continue;
                if (lowestRoofUndersideZ - cz > MmToFeet(1500.0))
                    continue;
                if (cz > bestFallbackBase)
                    bestFallbackBase = cz;
            }
            double chosen = bestSharedBase != double.MinValue ? bestSharedBase : bestFallbackBase;
            if (chosen == double.MinValue)
                return TryResolveMonoEndLocalWallPlateDatumZ(
                    doc, view, roof, origin, right, up, roofMinU, roofMaxU, lowerTrace, datumAudit,
                    out wallPlateDatumZ, out source, out nearestLevelName, out nearestLevelElev);
            wallPlateDatumZ = chosen;
            source = "SharedWallCluster";
            nearestLevelName = "";
            nearestLevelElev = chosen;
            if (datumAudit != null)
            {
                datumAudit.AppendLine("ExistingGlobalDatumAuthoritySucceeded=yes");
                datumAudit.AppendLine("EndLocalWallPlateFallbackEntered=no");
            }
            return true;
        }

        private static void AppendWallPlateClusterCandidates(
            List<BearingWallInfo> stack,
            double lowestRoofUndersideZ,
            List<double> candidates)
        {
            if (stack == null || candidates == null)
                return;
            double mergeTol = MmToFeet(80.0);
            double maxBaseGap = MmToFeet(600.0);
            for (int i = 0; i < stack.Count; i++)
            {
                BearingWallInfo w = stack[i];
                if (w.TopZFeet <= lowestRoofUndersideZ + MmToFeet(100.0))
                    candidates.Add(w.TopZFeet);
                for (int j = 0; j < stack.Count; j++)
                {
                    if (i == j)
                        continue;
                    BearingWallInfo up = stack[j];
                    if (Math.Abs(w.TopZFeet - up.BaseZFeet) <= mergeTol)
                        candidates.Add(0.5 * (w.TopZFeet + up.BaseZFeet));
                    else
                    {
                        double gap = up.BaseZFeet - w.TopZFeet;
                        if (gap > mergeTol && gap <= maxBaseGap && w.BaseZFeet < up.BaseZFeet && up.BaseZFeet <= lowestRoofUndersideZ + MmToFeet(100.0))
                            candidates.Add(up.BaseZFeet);
                    }
                }
            }
        }

        private static bool StackHasElevationNear(List<BearingWallInfo> stack, double z, double tol)
        {
            if (stack == null)
                return false;
            for (int i = 0; i < stack.Count; i++)
            {
                if (Math.Abs(stack[i].BaseZFeet - z) <= tol || Math.Abs(stack[i].TopZFeet - z) <= tol)
                    return true;
            }
            return false;
        }

        private bool TryResolveMonoRoofEndSupports(
            RAPI.Document doc,
            RAPIVIEW.View view,
            RAPI.Element roof,
            RAPI.XYZ origin,
            RAPI.XYZ right,
            RAPI.XYZ up,
            double roofMinU,
            double roofMaxU,
            double wallPlateDatumZ,
            out WallPickData leftPick,
            out WallPickData rightPick,
            out string failureReason,
            out string endAudit)
        {
            leftPick = null;
            rightPick = null;
            failureReason = "";
            endAudit = "";
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("MONO ROOF END SUPPORT AUDIT");
            sb.AppendLine("---------------------------");
            sb.AppendLine($"Section={view?.Name ?? ""}");
            sb.AppendLine($"RoofId={(roof != null ? GalroLiaElementIdCompat.GetValue(roof.Id).ToString() : "0")}");
            sb.AppendLine($"RoofMinU={FeetToMmTrace(roofMinU):0.###}");
            sb.AppendLine($"RoofMaxU={FeetToMmTrace(roofMaxU):0.###}");
            List<BearingWallInfo> touching = CollectRoofTouchingWallsInSection(
                doc, view, roof, origin, right, up, roofMinU, roofMaxU);
            touching = ResolveSameEndTouchingAmbiguity(touching, wallPlateDatumZ);
            touching = touching.OrderBy(w => w.CenterU).ToList();
            if (touching.Count < 2)
            {
                TrySupplementMonoEndZoneSupportWalls(
                    doc,
                    view,
                    roof,
                    origin,
                    right,
                    up,
                    roofMinU,
                    roofMaxU,
                    touching,
                    sb,
                    out List<BearingWallInfo> endSupplements);
                if (endSupplements != null && endSupplements.Count > 0)
                {
                    for (int i = 0; i < endSupplements.Count; i++)
                        touching.Add(endSupplements[i]);
                    touching = ResolveSameEndTouchingAmbiguity(touching, wallPlateDatumZ);
                    touching = touching.OrderBy(w => w.CenterU).ToList();
                }
            }
            if (touching.Count < 2)
            {
                TrySupplementMonoFaceBearingEndSupports(
                    doc,
                    view,
                    roof,
                    origin,
                    right,
                    up,
                    roofMinU,
                    roofMaxU,
                    touching,
                    sb,
                    out List<BearingWallInfo> faceSupplements);
                if (faceSupplements != null && faceSupplements.Count > 0)
                {
                    for (int i = 0; i < faceSupplements.Count; i++)
                        touching.Add(faceSupplements[i]);
                    touching = ResolveSameEndTouchingAmbiguity(touching, wallPlateDatumZ);
                    touching = touching.OrderBy(w => w.CenterU).ToList();
                }
            }
            for (int i = 0; i < touching.Count; i++)
            {
                BearingWallInfo wi = touching[i];
                if (touching.Count == 1)
                    wi.Role = "LeftEndSupport";
                else if (i == 0)
                    wi.Role = "LeftEndSupport";
                else if (i == touching.Count - 1)
                    wi.Role = "RightEndSupport";
                else
                    wi.Role = "IntermediateSupport";
            }
            HashSet<long> acceptedIds = new HashSet<long>();
            for (int i = 0; i < touching.Count; i++)
                acceptedIds.Add(touching[i].WallIdValue);
            AppendMonoPitchRejectedSupportWallAudit(
                sb, doc, view, roof, origin, right, up, roofMinU, roofMaxU, wallPlateDatumZ, acceptedIds);
            sb.AppendLine($"TouchingWallCount={touching.Count}");
            StringBuilder intermediates = new StringBuilder();
            for (int i = 0; i < touching.Count; i++)
            {
                BearingWallInfo wi = touching[i];
                sb.AppendLine($"WallId={wi.WallIdValue}");
                sb.AppendLine($"WallU={FeetToMmTrace(wi.CenterU):0.###}");
                sb.AppendLine($"PhysicallyTouchesRoof={(wi.BearingAuthority == "FaceContactFallback" ? "face" : "yes")}");
                sb.AppendLine($"BearingAuthority={wi.BearingAuthority}");
                if (wi.BearingAuthority == "FaceContactFallback")
                {
                    sb.AppendLine($"FaceBearingRoofEnd={wi.FaceBearingRoofEnd}");
                    sb.AppendLine($"NearestWallFaceToRoofEndMm={wi.NearestWallFaceToRoofEndMm:0.###}");
                }
                sb.AppendLine("InsideCurrentSection=yes");
                sb.AppendLine($"InsideRoofDomain={(wi.InsideRoofDomain ? "yes" : "no")}");
                sb.AppendLine($"Role={wi.Role}");
                if (wi.Role == "IntermediateSupport")
                {
                    if (intermediates.Length > 0) intermediates.Append(",");
                    intermediates.Append(wi.WallIdValue);
                }
            }
            if (touching.Count < 2)
            {
                failureReason = "CouldNotResolveTwoRoofEndSupports";
                sb.AppendLine("SelectedLeftBearingWallId=");
                sb.AppendLine("SelectedRightBearingWallId=");
                sb.AppendLine($"BeamLevelZ={FeetToMmTrace(wallPlateDatumZ):0.###}");
                sb.AppendLine("LeftPickXYZ=");
                sb.AppendLine("RightPickXYZ=");
                sb.AppendLine($"IntermediateWallsIgnored={intermediates}");
                sb.AppendLine("BearingPairResolved=no");
                sb.AppendLine($"FailureReason={failureReason}");
                endAudit = sb.ToString();
                return false;
            }
            BearingWallInfo left = touching[0];
            BearingWallInfo right2 = touching[touching.Count - 1];
            if (left.WallIdValue == right2.WallIdValue || Math.Abs(right2.CenterU - left.CenterU) < MmToFeet(200.0))
            {
                failureReason = "CouldNotResolveTwoRoofEndSupports";
                sb.AppendLine($"SelectedLeftBearingWallId={left.WallIdValue}");
                sb.AppendLine($"SelectedRightBearingWallId={right2.WallIdValue}");
                sb.AppendLine("BearingPairResolved=no");
                sb.AppendLine($"FailureReason={failureReason}");
                endAudit = sb.ToString();
                return false;
            }
            leftPick = SynthesizeMonoBeamLevelPick(view, origin, right, left, wallPlateDatumZ);
            rightPick = SynthesizeMonoBeamLevelPick(view, origin, right, right2, wallPlateDatumZ);
            if (leftPick == null || rightPick == null)
            {
                failureReason = "CouldNotResolveTwoRoofEndSupports";
                sb.AppendLine("BearingPairResolved=no");
                sb.AppendLine($"FailureReason={failureReason}");
                endAudit = sb.ToString();
                return false;
            }
            sb.AppendLine($"SelectedLeftBearingWallId={left.WallIdValue}");
            sb.AppendLine($"SelectedLeftU={FeetToMmTrace(left.CenterU):0.###}");
            sb.AppendLine($"SelectedLeftBearingAuthority={left.BearingAuthority}");
            sb.AppendLine($"SelectedRightBearingWallId={right2.WallIdValue}");
            sb.AppendLine($"SelectedRightU={FeetToMmTrace(right2.CenterU):0.###}");
            sb.AppendLine($"SelectedRightBearingAuthority={right2.BearingAuthority}");
            sb.AppendLine($"BeamLevelZ={FeetToMmTrace(wallPlateDatumZ):0.###}");
            sb.AppendLine($"LeftPickXYZ={FormatXyzMm(leftPick.PickPoint)}");
            sb.AppendLine($"RightPickXYZ={FormatXyzMm(rightPick.PickPoint)}");
            sb.AppendLine($"IntermediateWallsIgnored={intermediates}");
            sb.AppendLine("BearingPairResolved=yes");
            endAudit = sb.ToString();
            failureReason = "";
            return true;
        }

        private List<BearingWallInfo> CollectRoofTouchingWallsInSection(
            RAPI.Document doc,
            RAPIVIEW.View view,
            RAPI.Element roof,
            RAPI.XYZ origin,
            RAPI.XYZ right,
            RAPI.XYZ up,
            double roofMinU,
            double roofMaxU)
        {
            List<BearingWallInfo> list = new List<BearingWallInfo>();
            if (doc == null || view == null || roof == null)
                return list;
            List<RAPI.Solid> roofSolids = CollectElementSolids(roof);
            if (roofSolids == null || roofSolids.Count == 0)
                return list;
            double domainTol = MmToFeet(MonoRoofSupportDomainTolMm);
            double uMinDomain = roofMinU - domainTol;
            double uMaxDomain = roofMaxU + domainTol;
            HashSet<long> seen = new HashSet<long>();
            foreach (RAPI.Wall wall in new RAPI.FilteredElementCollector(doc).OfClass(typeof(RAPI.Wall)).Cast<RAPI.Wall>())
            {
                if (wall == null)
                    continue;
                long id = GalroLiaElementIdCompat.GetValue(wall.Id);
                if (!seen.Add(id))
                    continue;
                if (!WallLocationCrossesSectionPlane(wall, view, MmToFeet(75.0)))
                    continue;
                double centerU = TryGetWallCentreUInSection(wall, view, origin, right, 0.5 * (roofMinU + roofMaxU));
                if (centerU < uMinDomain || centerU > uMaxDomain)
                    continue;
                List<RAPI.Solid> wallSolids = CollectElementSolids(wall);
                bool intersects = DetectSolidSolidIntersection(roofSolids, wallSolids);
                if (!WallPhysicallyTouchesRoof(wall, roofSolids, view, origin, right, up, centerU))
                    continue;
                if (!TryGetWallWorldBaseTopZ(wall, out double baseZ, out double topZ))
                    continue;
                BearingWallInfo info = new BearingWallInfo {
                    Wall = wall,
                    WallIdValue = id,
                    CenterU = centerU,
                    BaseZFeet = baseZ,
                    TopZFeet = topZ,
                    InsideRoofDomain = true,
                    BearingAuthority = intersects ? "ExistingSolidContact" : "ExistingProbeContact"
                };
                FillWallConstraintDiagnostics(wall, info);
                list.Add(info);
            }
            return list.OrderBy(w => w.CenterU).ToList();
        }

        private static bool TryGetWallWidthMm(RAPI.Wall wall, out double widthMm)
        {
            widthMm = 0.0;
            if (wall == null)
                return false;
            try
            {
                RAPI.WallType wt = wall.WallType;
                if (wt == null)
                    return false;
                widthMm = FeetToMmTrace(wt.Width);
                return widthMm > 0.1;
            }
            catch
            {
                return false;
            }
        }

        private static void GetNearestWallFaceToTargetEnd(
            double wallCenterUMm,
            double halfWidthMm,
            double targetRoofEndUMm,
            out double nearestFaceUMm,
            out double faceDistanceMm)
        {
            double minFaceUMm = wallCenterUMm - halfWidthMm;
            double maxFaceUMm = wallCenterUMm + halfWidthMm;
            double minFaceDistanceMm = Math.Abs(minFaceUMm - targetRoofEndUMm);
            double maxFaceDistanceMm = Math.Abs(maxFaceUMm - targetRoofEndUMm);
            if (minFaceDistanceMm <= maxFaceDistanceMm)
            {
                nearestFaceUMm = minFaceUMm;
                faceDistanceMm = minFaceDistanceMm;
                return;
            }
            nearestFaceUMm = maxFaceUMm;
            faceDistanceMm = maxFaceDistanceMm;
        }
    }
}
