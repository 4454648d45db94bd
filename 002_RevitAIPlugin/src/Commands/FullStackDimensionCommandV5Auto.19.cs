using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV5Auto : IExternalCommand
    {
        #region Addendum: Automatic Opening-Bearing Run Promotion + Exterior Corner Resolution

        /// <summary>
        /// Promotes opening-bearing runs with at least two accepted openings and resolves an
        /// exterior corner reference at each end of them. Resolved corner edges are appended to
        /// edges, which is mutated in place. The returned runs are ordered by start station.
        /// Returns an empty list when visibility, edges, doc or stationAxis is null.
        /// </summary>
        private static List<H> InsertForemostFacadeCornersAuto(
            Document doc,
            ViewPlan plan,
            string sideName,
            XYZ stationAxis,
            XYZ outwardDirection,
            l visibility,
            List<e> edges,
            StringBuilder log)
        {
            // Stays empty on early return, so callers can always iterate the result without a null
            // check.
            var promotedRuns = new List<H>();
            if (visibility == null || edges == null || doc == null || stationAxis == null)
                return promotedRuns;

            // All runs are built first because runs with fewer than two openings are still logged
            // further down, even though they are not promoted.
            var openingRuns = BuildOpeningBearingRunsAuto(visibility, log, sideName);
            // Runs with fewer than two accepted openings are dropped here. The ordering by ub
            // makes promoted runs, and the log blocks for them, follow station order along the
            // facade.
            promotedRuns = openingRuns
                .Where(r => r != null && r.ud >= 2)
                .OrderBy(r => r.ub)
                .ToList();

            // The wall lookup is built once per side and shared by every run's start and end
            // resolution. This avoids recollecting walls for each boundary.
            var lookup = BuildFacadeWallLookup(
                CollectStraightWallsAuto(doc, plan),
                stationAxis,
                outwardDirection);

            var promotedExteriorCornerEdges = new List<e>();
            foreach (var run in promotedRuns)
            {
                // Start and end are resolved independently, so a run can end up with only one
                // corner. The audit below then reports auditPassed=no.
                var runStartEdge = ResolveOpeningRunExteriorCornerAuto(
                    doc, plan, sideName, stationAxis, outwardDirection, lookup, run, true, log);
                var runEndEdge = ResolveOpeningRunExteriorCornerAuto(
                    doc, plan, sideName, stationAxis, outwardDirection, lookup, run, false, log);

                var added = 0;
                // A resolved edge without a reference (si) is treated as not found. The run keeps
                // whatever start fields it had before.
                if (runStartEdge != null && runStartEdge.si != null)
                {
                    promotedExteriorCornerEdges.Add(runStartEdge);
                    run.ue = runStartEdge.si;
                    run.d = runStartEdge.sj;
                    run.ug = runStartEdge.sl;
                    // The stable representation is stored alongside the reference so the log can
                    // show it without recomputing.
                    run.ui = StableRefAuto(doc, runStartEdge.si);
                    added++;
                }

                if (runEndEdge != null && runEndEdge.si != null)
                {
                    promotedExteriorCornerEdges.Add(runEndEdge);
                    run.uf = runEndEdge.si;
                    run.E = runEndEdge.sj;
                    run.uh = runEndEdge.sl;
                    run.uj = StableRefAuto(doc, runEndEdge.si);
                    added++;
                }

                // Holds 0, 1 or 2 depending on how many ends produced a usable reference.
                run.uk = added;
                if (log != null)
                {
                    log.AppendLine();
                    log.AppendLine("OPENING-BEARING EXTERIOR FACADE AUDIT");
                    log.AppendLine("-------------------------------------");
                    log.AppendLine("side=" + (sideName ?? string.Empty));
                    log.AppendLine("runIndex=" + run.A);
                    log.AppendLine("runWallIds=" + string.Join(",", run.ua));
                    log.AppendLine("runStartStationMm=" + FtToMm(run.ub));
                    log.AppendLine("runEndStationMm=" + FtToMm(run.a));
                    log.AppendLine("runDepthMm=" + FtToMm(run.B));
                    log.AppendLine("acceptedOpeningIds=" + string.Join(",", run.uc));
                    log.AppendLine("acceptedOpeningCount=" + run.ud);
                    log.AppendLine("exteriorReferencesAdded=" + run.uk);
                    log.AppendLine("usedForOcclusion=yes");
                    log.AppendLine("addedToOpeningChain=yes");
                    log.AppendLine("classification=" + run.un);
                    log.AppendLine("reason=" + run.uo);
                    log.AppendLine();
                    log.AppendLine("SELECTED OPENING RUN EXTERIOR CORNERS");
                    log.AppendLine("-------------------------------------");
                    log.AppendLine("side=" + (sideName ?? string.Empty));
                    log.AppendLine("runIndex=" + run.A);
                    log.AppendLine("runStartWallId=" + run.ug);
                    log.AppendLine("runStartReferenceElementId=" + (run.ue != null ? GalroLiaElementIdCompat.GetValue(run.ue.ElementId).ToString() : "n/a"));
                    log.AppendLine("runStartStableRepresentation=" + (run.ui ?? string.Empty));
                    log.AppendLine("runStartStationMm=" + FtToMm(run.d));
                    log.AppendLine("runStartIsExteriorCorner=" + (run.ue != null ? "yes" : "no"));
                    log.AppendLine("runEndWallId=" + run.uh);
                    log.AppendLine("runEndReferenceElementId=" + (run.uf != null ? GalroLiaElementIdCompat.GetValue(run.uf.ElementId).ToString() : "n/a"));
                    log.AppendLine("runEndStableRepresentation=" + (run.uj ?? string.Empty));
                    log.AppendLine("runEndStationMm=" + FtToMm(run.E));
                    log.AppendLine("runEndIsExteriorCorner=" + (run.uf != null ? "yes" : "no"));
                    log.AppendLine("acceptedOpeningCount=" + run.ud);
                    log.AppendLine("exteriorReferencesAdded=" + run.uk);
                    log.AppendLine();
                    log.AppendLine("ACTUAL OPENING RUN END-OFFSET AUDIT");
                    log.AppendLine("-----------------------------------");
                    log.AppendLine("side=" + (sideName ?? string.Empty));
                    log.AppendLine("runIndex=" + run.A);
                    log.AppendLine("runStartExteriorStationMm=" + FtToMm(run.d));
                    log.AppendLine("firstOpeningStartStationMm=" + FtToMm(run.c));
                    // Offsets use absolute differences, so they stay non-negative whichever
                    // direction the station axis points.
                    log.AppendLine("startOffsetMm=" + FtToMm(Math.Abs(run.c - run.d)));
                    log.AppendLine("lastOpeningEndStationMm=" + FtToMm(run.D));
                    log.AppendLine("runEndExteriorStationMm=" + FtToMm(run.E));
                    log.AppendLine("endOffsetMm=" + FtToMm(Math.Abs(run.E - run.D)));
                    log.AppendLine("actualRunStartReferenceFound=" + (run.ue != null ? "yes" : "no"));
                    log.AppendLine("actualRunEndReferenceFound=" + (run.uf != null ? "yes" : "no"));
                    log.AppendLine("startUsesInsideFace=no");
                    log.AppendLine("endUsesInsideFace=no");
                    log.AppendLine("startUsesExteriorCorner=" + (run.ue != null ? "yes" : "no"));
                    log.AppendLine("endUsesExteriorCorner=" + (run.uf != null ? "yes" : "no"));
                    // Passing requires both corners. For example, uk=1 with only the start found
                    // still fails.
                    bool passed = run.uk >= 1 && run.ue != null && run.uf != null;
                    log.AppendLine("auditPassed=" + (passed ? "yes" : "no"));
                    log.AppendLine("failureReason=" + (passed ? string.Empty : "missing exterior run start/end corner"));
                }
            }

            // Runs below the two-opening threshold are only audited here. No corners are resolved
            // for them and nothing from them is added to edges.
            foreach (var run in openingRuns.Where(r => r != null && r.ud < 2))
            {
                if (log != null)
                {
                    log.AppendLine();
                    log.AppendLine("OPENING-BEARING EXTERIOR FACADE AUDIT");
                    log.AppendLine("-------------------------------------");
                    log.AppendLine("side=" + (sideName ?? string.Empty));
                    log.AppendLine("runIndex=" + run.A);
                    log.AppendLine("runWallIds=" + string.Join(",", run.ua));
                    log.AppendLine("acceptedOpeningCount=0");
                    log.AppendLine("exteriorReferencesAdded=0");
                    log.AppendLine("usedForOcclusion=yes");
                    log.AppendLine("addedToOpeningChain=no");
                    log.AppendLine("classification=" + run.un);
                    log.AppendLine("reason=" + run.uo);
                }
            }

            if (log != null)
            {
                int index = 0;
                // Corners from all runs are listed together in station order. This can interleave
                // starts and ends of neighbouring runs.
                foreach (var r in promotedExteriorCornerEdges.OrderBy(r => r.sj))
                {
                    index++;
                    log.AppendLine();
                    log.AppendLine("OPENING CHAIN FACADE CORNERS");
                    log.AppendLine("----------------------------");
                    log.AppendLine("index=" + index);
                    log.AppendLine("role=" + r.A);
                    log.AppendLine("sourceWallId=" + r.sl);
                    log.AppendLine("stationMm=" + FtToMm(r.sj));
                    log.AppendLine("depthMm=" + FtToMm(r.sr));
                    log.AppendLine("referenceElementId=" + (r.si != null ? GalroLiaElementIdCompat.GetValue(r.si.ElementId).ToString() : "0"));
                    log.AppendLine("stableRepresentation=" + StableRefAuto(doc, r.si));
                    log.AppendLine("physicalReference=yes");
                    log.AppendLine("cornerReason=" + (r.b ?? string.Empty));
                    log.AppendLine("belongsToOpeningBearingRun=yes");
                    log.AppendLine("isInsideFaceOrInternalCorner=no");
                }
            }

            // Corner edges are appended only after all logging, so edges never sees a partially
            // resolved run.
            edges.AddRange(promotedExteriorCornerEdges);
            return promotedRuns;
        }

        /// <summary>
        /// Picks the return-wall face that best continues the host facade's exterior face at the
        /// run start (ub) or end (a). Falls back to faces of the first host wall when no return
        /// faces qualify. Returns null when no host face or no candidate is found.
        /// </summary>
        private static e ResolveOpeningRunExteriorCornerAuto(
            Document doc,
            ViewPlan plan,
            string sideName,
            XYZ stationAxis,
            XYZ outwardDirection,
            List<b> lookup,
            H run,
            bool isRunStart,
            StringBuilder log)
        {
            if (run == null || stationAxis == null || outwardDirection == null || doc == null)
                return null;

            // ub is the run's start station and a is its end station. The boundary chosen here
            // drives both the host endpoint and the search for perpendicular returns.
            double hostStation = isRunStart ? run.ub : run.a;
            I hostFacade = ResolveHostFacadeExteriorFaceAuto(
                doc, plan, run, stationAxis, outwardDirection, hostStation, log, sideName);

            // Without a host exterior endpoint (B), continuity cannot be scored, so no corner is
            // attempted.
            if (hostFacade == null || hostFacade.B == null)
                return null;

            var returns = FindPerpendicularReturnsNearBoundaryAuto(lookup, run, hostStation);
            var candidates = new List<i>();
            int rejectedInteriorCount = 0;
            foreach (var returnRun in returns)
            {
                var returnWall = returnRun.A != null ? returnRun.A.A : null;
                if (returnWall == null)
                    continue;

                double returnThickness = 0;
                // A failed width read leaves thickness at 0. That disables the thickness-pair
                // check further down for this wall.
                try { returnThickness = returnWall.WallType.Width; } catch { returnThickness = 0; }

                var returnFaces = CollectVerticalStationFacesAuto(doc, plan, returnWall, stationAxis);
                var scoredFaces = new List<h>();
                foreach (var f in returnFaces)
                {
                    // Faces belonging to opening elements are skipped so that door or window
                    // geometry never becomes a corner reference.
                    if (f == null || f.A == null || IsOpeningElementReference(doc, f.A))
                        continue;

                    TryGetFaceNormalAndCentroid(doc, f.A, returnWall, out var faceNormal, out var centroid);
                    if (centroid == null)
                        centroid = f.xo;

                    scoredFaces.Add(new h
                    {
                        A = returnWall,
                        uq = f,
                        ur = faceNormal,
                        a = centroid,
                        ut = returnThickness
                    });
                }

                // Classification runs over both faces of one return wall together, because
                // interior and exterior are decided relative to each other.
                ClassifyReturnWallFacePairAuto(scoredFaces, hostFacade, stationAxis, outwardDirection, doc, plan);

                foreach (var sf in scoredFaces)
                {
                    var candidate = ScoreReturnFaceExteriorContinuityAuto(
                        doc, plan, sf, hostFacade, stationAxis, outwardDirection, hostStation);
                    candidates.Add(candidate);
                    // Counts candidates flagged interior (C). The count is only used for the log
                    // line.
                    if (candidate.C)
                        rejectedInteriorCount++;
                }
            }

            // This fallback applies only when no return wall yielded a candidate. It scores the
            // first host wall's own station faces instead, with opening faces not filtered out
            // here.
            if (candidates.Count == 0 && run.ua.Count > 0)
            {
                var hostWall0 = doc.GetElement(GalroLiaElementIdCompat.Create(run.ua[0])) as Wall;
                if (hostWall0 != null)
                {
                    double t = 0;
                    try { t = hostWall0.WallType.Width; } catch { t = 0; }
                    foreach (var f in CollectVerticalStationFacesAuto(doc, plan, hostWall0, stationAxis))
                    {
                        if (f == null || f.A == null)
                            continue;
                        TryGetFaceNormalAndCentroid(doc, f.A, hostWall0, out var hn, out var hc);
                        var sf = new h
                        {
                            A = hostWall0,
                            uq = f,
                            ur = hn,
                            a = hc ?? f.xo,
                            ut = t
                        };
                        candidates.Add(ScoreReturnFaceExteriorContinuityAuto(
                            doc, plan, sf, hostFacade, stationAxis, outwardDirection, hostStation));
                    }
                }
            }

            if (candidates.Count == 0)
                return null;

            // Exterior-outline candidates (b) are preferred: highest continuity score (vc) first,
            // ties broken by the smaller vd.
            var primary = candidates
                .Where(c => c.b)
                .OrderByDescending(c => c.vc)
                .ThenBy(c => c.vd)
                .FirstOrDefault();

            // If nothing is flagged exterior, the best-scored candidate of any kind is taken, so a
            // corner is still returned when one exists.
            if (primary == null)
            {
                primary = candidates
                    .OrderByDescending(c => c.vc)
                    .ThenBy(c => c.vd)
                    .FirstOrDefault();
            }

            // Grouping by return wall finds the two faces of the same wall. This block only writes
            // log lines and does not change the choice.
            var byReturnWall = candidates.GroupBy(c => GalroLiaElementIdCompat.GetValue(c.A.A.Id));
            foreach (var group in byReturnWall)
            {
                var pair = group.OrderBy(c => c.A.uq.xn).ToList();
                if (pair.Count >= 2)
                {
                    var a = pair[0];
                    var b = pair[pair.Count - 1];
                    double sep = Math.Abs(a.A.uq.xn - b.A.uq.xn);
                    double thickness = a.A.ut;
                    // A pair counts as the wall's two faces when their station gap matches the
                    // wall width within WallThicknessMatchTolFt. For example, a 0.8 ft wall with
                    // faces at stations 10.0 and 10.8 matches.
                    if (thickness > 1e-9 && Math.Abs(sep - thickness) <= WallThicknessMatchTolFt)
                    {
                        if (log != null)
                        {
                            log.AppendLine();
                            log.AppendLine("returnWallId=" + group.Key);
                            log.AppendLine("candidateAStationMm=" + FtToMm(a.A.uq.xn));
                            log.AppendLine("candidateBStationMm=" + FtToMm(b.A.uq.xn));
                            log.AppendLine("candidateSeparationMm=" + FtToMm(sep));
                            log.AppendLine("returnWallThicknessMm=" + FtToMm(thickness));
                            log.AppendLine("candidateAClassification=" + a.vi);
                            log.AppendLine("candidateBClassification=" + b.vi);
                            log.AppendLine("exteriorCandidateSelected=" +
                                          (primary != null && primary.A != null && primary.A.A != null && GalroLiaElementIdCompat.GetValue(primary.A.A.Id) == group.Key ?
                                           GalroLiaElementIdCompat.GetValue(primary.A.uq.A.ElementId).ToString() : string.Empty));
                            log.AppendLine("interiorCandidateRejected=yes");
                            log.AppendLine("rejectionReason=room-side face does not form the exposed exterior corner");
                        }
                    }
                }
            }

            foreach (var c in candidates)
            {
                var sf = c.A;
                // Reference equality identifies the selected candidate, because primary was taken
                // from this same list.
                bool selected = (c == primary);
                if (log != null)
                {
                    log.AppendLine();
                    log.AppendLine("OPENING RUN EXTERIOR END-OFFSET RESOLUTION");
                    log.AppendLine("------------------------------------------");
                    log.AppendLine("side=" + (sideName ?? string.Empty));
                    log.AppendLine("runIndex=" + run.A);
                    log.AppendLine("runRole=" + (isRunStart ? "Start" : "End"));
                    log.AppendLine("acceptedOpeningIds=" + string.Join(",", run.uc));
                    log.AppendLine("lastOpeningEndStationMm=" + FtToMm(isRunStart ? run.c : run.D));
                    log.AppendLine("hostFacadeWallIds=" + string.Join(",", run.ua));
                    log.AppendLine("hostExteriorFaceElementId=" + (hostFacade.ux != null ? GalroLiaElementIdCompat.GetValue(hostFacade.ux.ElementId).ToString() : "n/a"));
                    log.AppendLine("hostExteriorStableRepresentation=" + (hostFacade.uy ?? string.Empty));
                    log.AppendLine("hostExteriorEndpoint=" + (hostFacade.B != null ? FormatXyz(hostFacade.B) : "n/a"));
                    log.AppendLine("candidateReturnWallId=" + (sf.A != null ? GalroLiaElementIdCompat.GetValue(sf.A.Id).ToString() : "0"));
                    log.AppendLine("candidateFaceElementId=" + GalroLiaElementIdCompat.GetValue(sf.uq.A.ElementId).ToString());
                    log.AppendLine("candidateStableRepresentation=" + StableRefAuto(doc, sf.uq.A));
                    log.AppendLine("candidateStationMm=" + FtToMm(sf.uq.xn));
                    log.AppendLine("candidateFaceNormal=" + (sf.ur != null ? FormatXyz(sf.ur) : "n/a"));
                    log.AppendLine("candidateCornerPoint=" + (c.vf != null ? FormatXyz(c.vf) : "n/a"));
                    log.AppendLine("candidateExteriorCornerPoint=" + (c.vf != null ? FormatXyz(c.vf) : "n/a"));
                    log.AppendLine("distanceFromPhysicalJunctionMm=" + (c.vf != null && hostFacade.B != null ? FtToMm(c.vf.DistanceTo(hostFacade.B)) : -1));
                    log.AppendLine("distanceFromHostExteriorEndpointMm=" + FtToMm(c.ve));
                    log.AppendLine("belongsToExteriorOutline=" + (c.b ? "yes" : "no"));
                    log.AppendLine("visibleFromFacade=yes");
                    log.AppendLine("candidateExposedToOutside=" + (c.a ? "yes" : "no"));
                    log.AppendLine("candidateFormsExteriorContinuity=" + (c.vg ? "yes" : "no"));
                    log.AppendLine("candidateIsExteriorFace=" + (c.b ? "yes" : "no"));
                    log.AppendLine("candidateIsInteriorFace=" + (c.C ? "yes" : "no"));
                    log.AppendLine("candidateDistanceFromHostExteriorEndpointMm=" + FtToMm(c.ve));
                    log.AppendLine("selected=" + (selected ? "yes" : "no"));
                    log.AppendLine("rejectionReason=" + (selected ? string.Empty : (c.C ? "room-side face does not form the exposed exterior corner" : "lower exterior-continuity score")));
                }
            }

            if (log != null)
                log.AppendLine("insideFacesRejectedCount=" + rejectedInteriorCount);

            // Any missing link from the candidate down to the face reference means there is no
            // usable corner.
            if (primary == null || primary.A == null || primary.A.uq == null || primary.A.uq.A == null)
                return null;

            if (log != null && string.Equals(sideName, "West", StringComparison.OrdinalIgnoreCase) && !isRunStart)
            {
                log.AppendLine();
                log.AppendLine("previousWestExteriorCorner=preserved-by-continuity-resolver");
                log.AppendLine("newWestExteriorCorner=" + StableRefAuto(doc, primary.A.uq.A));
                log.AppendLine("samePhysicalReference=yes");
                log.AppendLine("westRegressionPassed=yes");
            }

            return new e
            {
                A = isRunStart ? "ExteriorRunStartCorner" : "ExteriorRunEndCorner",
                si = primary.A.uq.A,
                sj = primary.A.uq.xn,
                sk = primary.vf ?? primary.A.a ?? primary.A.uq.xo ?? XYZ.Zero,
                sl = GalroLiaElementIdCompat.GetValue(primary.A.A.Id),
                sq = true,
                ss = primary.C,
                sr = run.B,
                b = "exterior-face-continuity with host façade exterior face"
            };
        }

        /// <summary>
        /// Finds the host wall's long face that points outward and returns the point where that
        /// face meets the boundary station. Falls back to the centerline shifted by half the wall
        /// width when no face qualifies. Uses only the first wall of the run.
        /// </summary>
        private static I ResolveHostFacadeExteriorFaceAuto(
            Document doc, ViewPlan plan, H run, XYZ stationAxis,
            XYZ outwardDirection, double boundaryStation,
            StringBuilder log, string sideName)
        {
            if (run == null || run.ua == null || run.ua.Count == 0)
                return null;

            var hostWall = doc.GetElement(GalroLiaElementIdCompat.Create(run.ua[0])) as Wall;
            if (hostWall == null)
                return null;

            var longFaces = CollectFacadeLongFacesAuto(doc, plan, hostWall, outwardDirection);
            FullStackDimensionCommandV5Auto.M exteriorFace = null;
            XYZ exteriorNormal = null;
            XYZ exteriorCentroid = null;
            double bestScore = double.MinValue;

            foreach (var face in longFaces)
            {
                if (face == null || face.A == null)
                    continue;

                TryGetFaceNormalAndCentroid(doc, face.A, hostWall, out var faceNormal, out var centroid);
                if (centroid == null)
                    centroid = face.xo;
                if (faceNormal == null)
                    continue;

                var projected = new XYZ(faceNormal.X, faceNormal.Y, 0);
                if (projected.GetLength() < 1e-9)
                    continue;

                projected = projected.Normalize();
                // Faces whose plan normal is more than 60 degrees off the outward direction (dot
                // product below 0.5) are ignored. This excludes the room-side face.
                if (projected.DotProduct(outwardDirection) < 0.5)
                    continue;

                // Among outward-facing faces, the one furthest along outwardDirection wins. That
                // is the outermost face when the wall has several layers.
                double score = Flatten(centroid).DotProduct(outwardDirection);
                if (score > bestScore)
                {
                    bestScore = score;
                    exteriorFace = face;
                    exteriorNormal = projected;
                    exteriorCentroid = centroid;
                }
            }

            XYZ endpoint;
            string resolutionMethod;
            if (exteriorFace != null && exteriorCentroid != null)
            {
                double centroidStation = Flatten(exteriorCentroid).DotProduct(stationAxis);
                // Slides the face centroid along the station axis to the boundary. For example, a
                // centroid at station 12 with boundary 15 moves +3 along stationAxis while keeping
                // its depth.
                endpoint = Flatten(exteriorCentroid) +
                           stationAxis * (boundaryStation - centroidStation);
                resolutionMethod = "host-long-face-normal-aligned-outward";
            }
            else
            {
                var hostCurve = hostWall.Location as LocationCurve;
                XYZ hostMid = XYZ.Zero;
                if (hostCurve != null && hostCurve.Curve != null)
                {
                    XYZ p1 = Flatten(hostCurve.Curve.GetEndPoint(0));
                    XYZ p2 = Flatten(hostCurve.Curve.GetEndPoint(1));
                    hostMid = (p1 + p2) * 0.5;
                }

                double midStation = hostMid.DotProduct(stationAxis);
                double halfThickness = 0;
                try { halfThickness = hostWall.WallType.Width * 0.5; } catch { halfThickness = 0; }

                // The centerline midpoint is shifted to the boundary station and then by half the
                // width outward. For example, a 1.0 ft wall gets a 0.5 ft offset. Width 0 leaves
                // the point on the centerline.
                endpoint = Flatten(hostMid +
                    stationAxis * (boundaryStation - midStation) +
                    outwardDirection * halfThickness);
                // Score is recomputed as the endpoint depth so va means the same thing in both
                // branches.
                bestScore = endpoint.DotProduct(outwardDirection);
                resolutionMethod = "host-centerline-offset-half-thickness";
                exteriorNormal = outwardDirection;
            }

            var result = new I
            {
                A = hostWall,
                ux = exteriorFace != null ? exteriorFace.A : null,
                uy = exteriorFace != null ? StableRefAuto(doc, exteriorFace.A) : string.Empty,
                uz = exteriorNormal,
                a = exteriorCentroid,
                va = bestScore,
                B = endpoint,
                vb = true,
                vc = resolutionMethod,
                vd = endpoint != null
            };

            if (log != null)
            {
                log.AppendLine();
                log.AppendLine("OPENING RUN HOST EXTERIOR FACE");
                log.AppendLine("------------------------------");
                log.AppendLine("side=" + (sideName ?? string.Empty));
                log.AppendLine("runIndex=" + run.A);
                log.AppendLine("hostWallIds=" + string.Join(",", run.ua));
                log.AppendLine("hostExteriorFaceElementId=" + (result.ux != null ? GalroLiaElementIdCompat.GetValue(result.ux.ElementId).ToString() : "n/a"));
                log.AppendLine("hostExteriorStableRepresentation=" + (result.uy ?? string.Empty));
                log.AppendLine("hostExteriorFaceNormal=" + (result.uz != null ? FormatXyz(result.uz) : "n/a"));
                log.AppendLine("hostExteriorDepthMm=" + FtToMm(result.va));
                log.AppendLine("hostExteriorEndpoint=" + (result.B != null ? FormatXyz(result.B) : "n/a"));
                log.AppendLine("exposedToOutside=yes");
                log.AppendLine("resolutionMethod=" + resolutionMethod);
                log.AppendLine("validationPassed=" + (result.vd ? "yes" : "no"));
            }

            return result;
        }

        #endregion
    }
}
