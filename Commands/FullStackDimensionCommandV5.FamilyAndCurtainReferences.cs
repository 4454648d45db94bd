/*
 * Selects pairs of Revit references that bound an opening along a horizontal station axis, for the
 * partial class behind the external command. A station is the dot product of a flattened point
 * with stationAxis. Door and window candidates get a pair either from clustered jamb faces or, as
 * a fallback, from the family instance's own Left, Right, NotAReference and StrongReference
 * references. Curtain-wall candidates are checked against authoritative stations taken from the
 * candidate's StartStation and EndStation, so EnsureCurtainAuthoritativeStationsV5 runs before any
 * comparison. Resolvers pass a found pair to AssignExactPairV5 and then to
 * TryFinalizeCurtainPermanentPairV5, which accepts it or clears it. Each curtain attempt appends a
 * log block to the candidate's ReferenceAttemptLogEntry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV5 : IExternalCommand
    {
        /// <summary>
        /// Odaberi najbolji jamb klaster za datu target stanicu.
        /// 1) filter [targetStation - 150mm, targetStation + 150mm]
        /// 2) grupiši u klastere baznog stationa unutar 10mm
        /// 3) izaberi klaster čiji je prosečni station najbliži target
        /// 4) iz klastera biraj najduži segment
        /// </summary>
        private static FaceCandidateV5 SelectNearestJambClusterV5(
            List<FaceCandidateV5> jambs, double targetStation)
        {
            // Sorting by station makes clustering run from low to high stations. That order
            // decides which cluster each jamb joins first, and which cluster wins a tie in
            // distance later.
            var filtered = jambs
                .Where(j => Math.Abs(j.Station - targetStation) <= JambSearchTolFt)
                .OrderBy(j => j.Station)
                .ToList();

            // No jamb lies inside the search window around the target, so there is nothing to
            // cluster.
            if (filtered.Count == 0) return null;

            // Grupiši u klastere baznih stanica unutar 10mm
            var clusters = new List<List<FaceCandidateV5>>();
            // Clustering is greedy and single-pass. Each jamb joins the first cluster whose
            // current average station is within JambClusterTolFt of it, and the average moves as
            // members are added. Example with a 0.03 ft tolerance and stations 1.00, 1.02, 1.05:
            // 1.02 joins the 1.00 cluster, whose average becomes 1.01. Then 1.05 is 0.04 away, so
            // it starts a new cluster.
            foreach (var jamb in filtered)
            {
                List<FaceCandidateV5> targetCluster = null;
                for (int i = 0; i < clusters.Count; i++)
                {
                    // The average is recomputed on every comparison, so a cluster's reach follows
                    // its members rather than its first jamb.
                    var avg = clusters[i].Average(c => c.Station);
                    if (Math.Abs(avg - jamb.Station) <= JambClusterTolFt)
                    {
                        targetCluster = clusters[i];
                        break;
                    }
                }
                // No existing cluster is close enough, so the jamb opens a new cluster of its own.
                if (targetCluster == null)
                {
                    targetCluster = new List<FaceCandidateV5>();
                    clusters.Add(targetCluster);
                }
                targetCluster.Add(jamb);
            }

            // Izaberi klaster čiji prosečni station je najbliži target
            List<FaceCandidateV5> best = null;
            // The comparison is strict, so when two clusters are equally far from the target, the
            // one met first keeps the win. Because clusters are built in ascending order, that is
            // the lower-station cluster.
            double bestDist = double.MaxValue;
            foreach (var cluster in clusters)
            {
                // Example: clusters averaging 0.95 and 1.04 with a target of 1.00 give distances
                // 0.05 and 0.04, so the second cluster is chosen.
                double avg = cluster.Average(c => c.Station);
                double dist = Math.Abs(avg - targetStation);
                if (dist < bestDist)
                {
                    bestDist = dist;
                    best = cluster;
                }
            }

            // Inside the chosen cluster, the longest segment wins, and a tie in length goes to the
            // larger station.
            if (best == null) return null;

            // Iz klastera biraj najduži segment
            return best.OrderByDescending(j => j.Length).ThenByDescending(j => j.Station).First();
        }

        /// <summary>
        /// Fallback: prikupi sve reference tipova Left, Right, NotAReference, StrongReference,
        /// izračunaj station za svaku i nađi dva koje je najbliže levoj i desnoj strani otvora.
        /// </summary>
        private static bool TryResolveFamilyReferencesV5(
            Document doc,
            OpeningCandidateV5 candidate,
            FamilyInstance fi,
            XYZ stationAxis)
        {
            // Each tuple holds the reference, its own flattened point, and that point's
            // station along stationAxis.
            var allRefs = new List<Tuple<Reference, XYZ, double>>();

            // All four reference types go into one pool, and their order in the pool is only
            // collection order. The pair search below therefore compares stations, not reference
            // types.
            CollectFamilyRefsV5(fi, FamilyInstanceReferenceType.Left, stationAxis, allRefs);
            CollectFamilyRefsV5(fi, FamilyInstanceReferenceType.Right, stationAxis, allRefs);
            CollectFamilyRefsV5(fi, FamilyInstanceReferenceType.NotAReference, stationAxis, allRefs);
            CollectFamilyRefsV5(fi, FamilyInstanceReferenceType.StrongReference, stationAxis, allRefs);

            // A dimension needs two references, so fewer than two collected references ends the
            // fallback.
            if (allRefs.Count < 2) return false;

            // StartStation and EndStation are the approximate jamb stations the chosen pair is
            // scored against.
            double leftStation = candidate.StartStation;
            double rightStation = candidate.EndStation;
            // Width is the approximate opening width from the candidate's StartStation and
            // EndStation; it caps how far apart an accepted pair may lie.
            double width = rightStation - leftStation;

            // The best pair is kept in list order: bestLeft is whichever of the two came first in
            // allRefs. It is not necessarily the one at the lower station.
            Tuple<Reference, XYZ, double> bestLeft = null;
            Tuple<Reference, XYZ, double> bestRight = null;
            double bestTotalDist = double.MaxValue;

            // Every unordered pair is tried once, so the cost grows with the square of the number
            // of collected references.
            for (int i = 0; i < allRefs.Count; i++)
            {
                for (int j = i + 1; j < allRefs.Count; j++)
                {
                    double stationDiff = Math.Abs(allRefs[i].Item3 - allRefs[j].Item3);
                    // A pair closer together than MinOpeningWidthFt is not treated as an opening.
                    if (stationDiff <= MinOpeningWidthFt) continue;
                    // A pair wider than the approximate width plus DoorExactWidthOverApproxTolFt
                    // is rejected.
                    if (stationDiff > width + DoorExactWidthOverApproxTolFt) continue;

                    // Two references with the same stable representation point at the same
                    // geometry and cannot form a dimension. A reference whose representation could
                    // not be produced is skipped as well.
                    string stableI = StableRefV5(doc, allRefs[i].Item1);
                    string stableJ = StableRefV5(doc, allRefs[j].Item1);
                    if (string.IsNullOrEmpty(stableI) || string.Equals(stableI, stableJ, StringComparison.Ordinal))
                        continue;

                    double distLeftI = Math.Abs(allRefs[i].Item3 - leftStation);
                    double distRightI = Math.Abs(allRefs[i].Item3 - rightStation);
                    double distLeftJ = Math.Abs(allRefs[j].Item3 - leftStation);
                    double distRightJ = Math.Abs(allRefs[j].Item3 - rightStation);

                    // Each reference of the pair must sit within JambSearchTolFt of either the
                    // left or the right approximate station. Otherwise the pair is discarded.
                    if (distLeftI > JambSearchTolFt && distRightI > JambSearchTolFt) continue;
                    if (distLeftJ > JambSearchTolFt && distRightJ > JambSearchTolFt) continue;

                    // The score adds the nearest distance to the left station and the nearest
                    // distance to the right station. Example: left=0, right=3, refs at 0.05 and
                    // 2.95 give min(0.05, 2.95) + min(2.95, 0.05) = 0.1. Lower scores win, and a
                    // tie keeps the earlier pair.
                    double totalDist = Math.Min(distLeftI, distLeftJ) + Math.Min(distRightI, distRightJ);
                    if (totalDist < bestTotalDist)
                    {
                        bestTotalDist = totalDist;
                        bestLeft = allRefs[i];
                        bestRight = allRefs[j];
                    }
                }
            }

            // No pair passed every filter.
            if (bestLeft == null || bestRight == null) return false;

            // The pair must also pass ValidateDoorWindowPairV5 against the approximate stations
            // and width before it is stored on the candidate.
            if (!ValidateDoorWindowPairV5(doc, bestLeft.Item1, bestRight.Item1,
                bestLeft.Item3, bestRight.Item3, leftStation, rightStation, width))
            {
                return false;
            }

            // The stored points are each reference's own flattened global point, and the stored
            // stations are those points' stations. The method label "family-reference-fallback" is
            // recorded with the pair.
            AssignExactPairV5(candidate, bestLeft.Item1, bestRight.Item1, bestLeft.Item3,
                bestRight.Item3, bestLeft.Item2, bestRight.Item2, "family-reference-fallback");

            return true;
        }

        /// <summary>
        /// Appends to results one tuple per usable reference of the given type. Each tuple holds
        /// the reference, its flattened point and that point's station along stationAxis. Failures
        /// are absorbed: an exception from GetReferences adds nothing, and a reference without a
        /// point is skipped.
        /// </summary>
        private static void CollectFamilyRefsV5(
            FamilyInstance fi,
            FamilyInstanceReferenceType refType,
            XYZ stationAxis,
            List<Tuple<Reference, XYZ, double>> results)
        {
            if (fi == null || results == null) return;

            IList<Reference> refs;
            // Any exception from GetReferences for this type ends collection for this type only.
            // The caller can still collect the other types.
            try { refs = fi.GetReferences(refType); } catch { return; }
            if (refs == null) return;

            foreach (var refObj in refs)
            {
                if (refObj == null) continue;

                string stable;
                // When the stable representation cannot be produced, the reference is not filtered
                // by name. It is still kept if it has a point.
                try { stable = refObj.ConvertToStableRepresentation(fi.Document); } catch { stable = null; }

                // References whose stable representation contains "center", compared
                // case-insensitively, are excluded from the pool.
                if (!string.IsNullOrEmpty(stable) &&
                    stable.IndexOf("center", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    continue;
                }

                XYZ point = null;
                try
                {
                    // The station uses the reference's own point, so each face or plane of the
                    // instance gets its own station.
                    point = FlattenV5(refObj.GlobalPoint);
                }
                catch { point = null; }

                // A reference without a point gives no station and is dropped.
                if (point == null) continue;
                // The station is a projection of the flattened point onto stationAxis. It is
                // measured in the same units as the point coordinates.
                double station = point.DotProduct(stationAxis);
                results.Add(Tuple.Create(refObj, point, station));
            }
        }

        /// <summary>
        /// Ensures AuthoritativeStartStation is not above AuthoritativeEndStation and that the
        /// start and end points follow that order. The first time, it seeds both from the
        /// candidate's StartStation/EndStation and StartPoint/EndPoint.
        /// </summary>
        private static void EnsureCurtainAuthoritativeStationsV5(OpeningCandidateV5 c)
        {
            if (c == null)
            {
                return;
            }

            // Values seeded earlier are kept and only reordered if needed, so repeated calls never
            // overwrite them with StartStation and EndStation.
            if (c.CurtainAuthoritativeMeasurement && c.AuthoritativeStartPoint != null && c.AuthoritativeEndPoint != null)
            {
                // Only the order is corrected here. A start station above the end station swaps
                // stations and points together, so each point stays with its own station.
                if (c.AuthoritativeStartStation > c.AuthoritativeEndStation)
                {
                    double stationSwap = c.AuthoritativeStartStation;
                    c.AuthoritativeStartStation = c.AuthoritativeEndStation;
                    c.AuthoritativeEndStation = stationSwap;
                    XYZ pointSwap = c.AuthoritativeStartPoint;
                    c.AuthoritativeStartPoint = c.AuthoritativeEndPoint;
                    c.AuthoritativeEndPoint = pointSwap;
                }

                return;
            }

            // The candidate's raw StartStation, EndStation, StartPoint and EndPoint are read here
            // once, as the seed for the authoritative values.
            double rawStart = c.StartStation;
            double rawEnd = c.EndStation;
            XYZ rawStartPoint = c.StartPoint;
            XYZ rawEndPoint = c.EndPoint;

            // If StartStation is above EndStation, the stations and their points are swapped
            // together, so the start point always belongs to the minimum station.
            if (rawStart <= rawEnd)
            {
                c.AuthoritativeStartStation = rawStart;
                c.AuthoritativeEndStation = rawEnd;
                c.AuthoritativeStartPoint = rawStartPoint;
                c.AuthoritativeEndPoint = rawEndPoint;
            }
            else
            {
                c.AuthoritativeStartStation = rawEnd;
                c.AuthoritativeEndStation = rawStart;
                c.AuthoritativeStartPoint = rawEndPoint;
                c.AuthoritativeEndPoint = rawStartPoint;
            }

            // Setting the flag sends every later call into the early branch above, which keeps
            // these seeded values.
            c.CurtainAuthoritativeMeasurement = true;
        }

        /// <summary>
        /// Removes the reference pair and its permanent-reference and vertical-boundary-face flags.
        /// It leaves the stations, ResolvedStationsValid and the acceptance fields alone, so
        /// callers set those themselves.
        /// </summary>
        private static void ClearCurtainPermanentReferencesV5(OpeningCandidateV5 c)
        {
            if (c == null)
            {
                return;
            }

            c.StartReference = null;
            c.EndReference = null;
            c.HasPermanentReference = false;
            c.StartIsVerticalBoundaryEdgeFace = false;
            c.EndIsVerticalBoundaryEdgeFace = false;
        }

        /// <summary>
        /// Copies the candidate's current StartStation and EndStation into ResolvedStationMinFt and
        /// ResolvedStationMaxFt, and marks them valid. It must run after AssignExactPairV5 has
        /// written the pair's stations, or it records stale values.
        /// </summary>
        private static void CaptureCurtainResolvedStationsV5(OpeningCandidateV5 c)
        {
            if (c == null)
            {
                return;
            }

            // Resolved stations are taken from StartStation and EndStation in min/max order,
            // because AssignExactPairV5 may store the pair in either order.
            c.ResolvedStationMinFt = Math.Min(c.StartStation, c.EndStation);
            c.ResolvedStationMaxFt = Math.Max(c.StartStation, c.EndStation);
            c.ResolvedStationsValid = true;
        }

        /// <summary>
        /// Accepts or rejects a pair already stored by AssignExactPairV5. It compares the pair's
        /// resolved stations with the authoritative ones. On success it marks the reference
        /// permanent and records method as the final method. Either way it logs the attempt, and it
        /// returns whether the pair was accepted.
        /// </summary>
        private static bool TryFinalizeCurtainPermanentPairV5(OpeningCandidateV5 c, string method)
        {
            if (c == null)
            {
                return false;
            }

            // The authoritative stations must exist before they are compared; this also seeds them
            // from StartStation and EndStation if nothing set them earlier.
            EnsureCurtainAuthoritativeStationsV5(c);
            // The method is recorded as attempted before the checks, so a rejected attempt still
            // appears in the log under its own name.
            c.AttemptedReferenceMethod = method;

            // If either reference is missing, everything is cleared and resolved stations are
            // marked invalid. The log then shows empty resolved values.
            if (c.StartReference == null || c.EndReference == null || !c.CurtainAuthoritativeMeasurement)
            {
                ClearCurtainPermanentReferencesV5(c);
                c.ResolvedStationsValid = false;
                c.ReferencePairAccepted = false;
                c.ReferencePairRejectedReason = "missing references or authoritative stations";
                LogCurtainReferenceAttemptV5(c);
                return false;
            }

            // Resolved stations are captured before the comparison, so that a rejected pair still
            // logs the stations it actually had.
            CaptureCurtainResolvedStationsV5(c);
            double resolvedStart = c.ResolvedStationMinFt;
            double resolvedEnd = c.ResolvedStationMaxFt;
            double resolvedWidth = resolvedEnd - resolvedStart;
            double authoritativeStart = c.AuthoritativeStartStation;
            double authoritativeEnd = c.AuthoritativeEndStation;
            double authoritativeWidth = authoritativeEnd - authoritativeStart;
            // The start, the end and the width must each fall within their tolerance. Example:
            // authoritative 0..3 and resolved 0.01..3.02 give differences of 0.01, 0.02 and 0.01.
            // Each is compared with CurtainAuthoritativeStationTolFt or
            // CurtainAuthoritativeWidthTolFt.
            if (Math.Abs(resolvedStart - authoritativeStart) > CurtainAuthoritativeStationTolFt
                || Math.Abs(resolvedEnd - authoritativeEnd) > CurtainAuthoritativeStationTolFt
                || Math.Abs(resolvedWidth - authoritativeWidth) > CurtainAuthoritativeWidthTolFt)
            {
                // On a mismatch the references are cleared, but ResolvedStationsValid stays true.
                // The log therefore shows how far off the pair was.
                ClearCurtainPermanentReferencesV5(c);
                c.ReferencePairAccepted = false;
                c.ReferencePairRejectedReason = "endpoint mismatch with curtain wall LocationCurve";
                c.FinalReferenceMethod = null;
                LogCurtainReferenceAttemptV5(c);
                return false;
            }

            // An accepted pair is marked permanent with both vertical-boundary-face flags off, and
            // RefInfo is cleared.
            c.ReferencePairAccepted = true;
            c.ReferencePairRejectedReason = null;
            c.FinalReferenceMethod = method;
            c.HasPermanentReference = true;
            c.StartIsVerticalBoundaryEdgeFace = false;
            c.EndIsVerticalBoundaryEdgeFace = false;
            c.RefInfo = null;
            LogCurtainReferenceAttemptV5(c);
            return true;
        }

        /// <summary>
        /// Formats one attempt as key=value lines in millimetres and appends it to
        /// ReferenceAttemptLogEntry. After the first entry, blocks are separated by a "---" line.
        /// The call to EnsureCurtainAuthoritativeStationsV5 can seed the authoritative stations as
        /// a side effect.
        /// </summary>
        private static void LogCurtainReferenceAttemptV5(OpeningCandidateV5 c)
        {
            if (c == null)
            {
                return;
            }

            EnsureCurtainAuthoritativeStationsV5(c);
            double authoritativeWidth = c.AuthoritativeEndStation - c.AuthoritativeStartStation;
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("AuthoritativeStartMm=" + FtToMmV5(c.AuthoritativeStartStation));
            sb.AppendLine("AuthoritativeEndMm=" + FtToMmV5(c.AuthoritativeEndStation));
            sb.AppendLine("AuthoritativeWidthMm=" + FtToMmV5(authoritativeWidth));
            sb.AppendLine("AttemptedReferenceMethod=" + (c.AttemptedReferenceMethod ?? string.Empty));
            // Resolved and difference values are printed only when ResolvedStationsValid is set.
            // Otherwise the keys are written with empty values, so every block keeps the same
            // keys.
            if (c.ResolvedStationsValid)
            {
                double resolvedWidth = c.ResolvedStationMaxFt - c.ResolvedStationMinFt;
                sb.AppendLine("ResolvedStartMm=" + FtToMmV5(c.ResolvedStationMinFt));
                sb.AppendLine("ResolvedEndMm=" + FtToMmV5(c.ResolvedStationMaxFt));
                sb.AppendLine("ResolvedWidthMm=" + FtToMmV5(resolvedWidth));
                // The differences are absolute values in millimetres. They are the same quantities
                // TryFinalizeCurtainPermanentPairV5 compares with its tolerances.
                sb.AppendLine("StartDifferenceMm=" + FtToMmV5(Math.Abs(c.ResolvedStationMinFt - c.AuthoritativeStartStation)));
                sb.AppendLine("EndDifferenceMm=" + FtToMmV5(Math.Abs(c.ResolvedStationMaxFt - c.AuthoritativeEndStation)));
                sb.AppendLine("WidthDifferenceMm=" + FtToMmV5(Math.Abs(resolvedWidth - authoritativeWidth)));
            }
            else
            {
                sb.AppendLine("ResolvedStartMm=");
                sb.AppendLine("ResolvedEndMm=");
                sb.AppendLine("ResolvedWidthMm=");
                sb.AppendLine("StartDifferenceMm=");
                sb.AppendLine("EndDifferenceMm=");
                sb.AppendLine("WidthDifferenceMm=");
            }

            sb.AppendLine("ReferencePairAccepted=" + (c.ReferencePairAccepted ? "yes" : "no"));
            sb.AppendLine("ReferencePairRejectedReason=" + (c.ReferencePairRejectedReason ?? string.Empty));
            sb.AppendLine("FinalReferenceMethod=" + (c.FinalReferenceMethod ?? string.Empty));
            if (c.HasPermanentReference)
            {
                // With a permanent reference, the logged final width is EndStation minus
                // StartStation as stored, which is negative if the pair was stored end-first.
                sb.AppendLine("FinalWidthMm=" + FtToMmV5(c.EndStation - c.StartStation));
            }
            else if (string.Equals(c.FinalReferenceMethod, "curtain-wall-location-curve-marker-fallback", StringComparison.Ordinal))
            {
                // The marker-fallback method has no permanent reference, so the authoritative
                // width is logged as its final width.
                sb.AppendLine("FinalWidthMm=" + FtToMmV5(authoritativeWidth));
            }
            else
            {
                // With neither a permanent reference nor the marker fallback, FinalWidthMm is
                // written empty.
                sb.AppendLine("FinalWidthMm=");
            }

            string entry = sb.ToString();
            // The first attempt is stored as is. Later attempts are appended after a separator, so
            // the entry keeps the history of every try on this candidate.
            if (string.IsNullOrEmpty(c.ReferenceAttemptLogEntry))
            {
                c.ReferenceAttemptLogEntry = entry;
            }
            else
            {
                c.ReferenceAttemptLogEntry = c.ReferenceAttemptLogEntry + "---\n" + entry;
            }
        }

        /// <summary>
        /// Runs the adjacent-basic-wall search only to record what it would have found. Both
        /// branches clear the references and set ReferencePairAccepted to false, so this method
        /// never leaves a usable pair on the candidate. The rejection reason tells whether the
        /// found pair matched the authoritative stations or was not found at all.
        /// </summary>
        private static void DiagnoseCurtainAdjacentBasicWallFacesV5(
            Document doc,
            ViewPlan plan,
            OpeningCandidateV5 candidate,
            XYZ stationAxis,
            XYZ outwardDirection)
        {
            if (candidate == null)
            {
                return;
            }

            // Authoritative stations are settled first, and any earlier pair is cleared. That way
            // the result below reflects only this search.
            EnsureCurtainAuthoritativeStationsV5(candidate);
            ClearCurtainPermanentReferencesV5(candidate);
            candidate.AttemptedReferenceMethod = "adjacent-basic-wall-end-faces";
            candidate.ResolvedStationsValid = false;

            // Success requires both the resolver's return value and both references being set on
            // the candidate afterwards.
            if (TryResolveCurtainAdjacentBasicWallFacesV5(doc, plan, candidate, stationAxis, outwardDirection)
                && candidate.StartReference != null && candidate.EndReference != null)
            {
                // The stations written by the resolver are captured here, so that the log shows
                // the resolved values and their differences.
                CaptureCurtainResolvedStationsV5(candidate);
                double resolvedStart = candidate.ResolvedStationMinFt;
                double resolvedEnd = candidate.ResolvedStationMaxFt;
                double resolvedWidth = resolvedEnd - resolvedStart;
                double authoritativeStart = candidate.AuthoritativeStartStation;
                double authoritativeEnd = candidate.AuthoritativeEndStation;
                double authoritativeWidth = authoritativeEnd - authoritativeStart;
                // Uses the same three tolerance checks as TryFinalizeCurtainPermanentPairV5. Here
                // the outcome only chooses the wording of the rejection reason.
                bool endpointsMatch = Math.Abs(resolvedStart - authoritativeStart) <= CurtainAuthoritativeStationTolFt
                    && Math.Abs(resolvedEnd - authoritativeEnd) <= CurtainAuthoritativeStationTolFt
                    && Math.Abs(resolvedWidth - authoritativeWidth) <= CurtainAuthoritativeWidthTolFt;
                // Even a matching pair is cleared. For curtain walls, adjacent-wall faces are
                // recorded for diagnosis and never kept as the final dimension references.
                ClearCurtainPermanentReferencesV5(candidate);
                candidate.ReferencePairAccepted = false;
                candidate.FinalReferenceMethod = null;
                candidate.ReferencePairRejectedReason = endpointsMatch
                    ? "adjacent-basic-wall-end-faces disabled for curtain-wall final dimensions"
                    : "endpoint mismatch with curtain wall LocationCurve";
            }
            else
            {
                ClearCurtainPermanentReferencesV5(candidate);
                candidate.ReferencePairAccepted = false;
                candidate.FinalReferenceMethod = null;
                candidate.ReferencePairRejectedReason = "adjacent pair not found";
                candidate.ResolvedStationsValid = false;
            }

            LogCurtainReferenceAttemptV5(candidate);
        }

        /// <summary>
        /// Looks for the curtain wall's own vertical faces whose boundary edges lie at the
        /// authoritative start and end stations. A distinct pair is stored and then passed to
        /// TryFinalizeCurtainPermanentPairV5. Every failure before that point logs its own
        /// rejection reason and returns false.
        /// </summary>
        private static bool TryResolveCurtainOwnEndFacesV5(
            Document doc,
            ViewPlan plan,
            OpeningCandidateV5 candidate,
            XYZ stationAxis)
        {
            if (candidate == null || doc == null || stationAxis == null)
            {
                return false;
            }

            EnsureCurtainAuthoritativeStationsV5(candidate);

            // The candidate's OpeningId is expected to be the curtain wall itself. Anything that
            // is not a Wall ends the attempt.
            Wall wall = doc.GetElement(candidate.OpeningId) as Wall;
            if (wall == null)
            {
                candidate.AttemptedReferenceMethod = "curtain-wall-own-stable-end-faces";
                candidate.ReferencePairAccepted = false;
                candidate.ReferencePairRejectedReason = "curtain wall missing";
                candidate.ResolvedStationsValid = false;
                LogCurtainReferenceAttemptV5(candidate);
                return false;
            }

            double authoritativeStart = candidate.AuthoritativeStartStation;
            double authoritativeEnd = candidate.AuthoritativeEndStation;
            // Only faces returned by CollectVerticalStationFacesV5 for this wall in this plan are
            // considered.
            List<FaceCandidateV5> faces = CollectVerticalStationFacesV5(doc, plan, wall, stationAxis);

            Reference startRef = null;
            Reference endRef = null;
            double startStation = 0.0;
            double endStation = 0.0;
            XYZ startPt = null;
            XYZ endPt = null;
            // Best errors start at CurtainExactStationTolFt, so only edges within that tolerance
            // can be chosen. The <= test means a later face replaces an earlier one at equal
            // error.
            double bestStartError = CurtainExactStationTolFt;
            double bestEndError = CurtainExactStationTolFt;

            foreach (FaceCandidateV5 fc in faces)
            {
                if (fc == null || fc.Face == null || fc.Reference == null)
                {
                    continue;
                }

                double startCandidateStation;
                XYZ startCandidatePt;
                double startWidthDirection;
                // Each face is searched twice, once near the start station and once near the end
                // station. The same face can therefore supply both ends.
                if (TryGetVerticalBoundaryEdgeStationV5(
                    fc.Face,
                    fc.Transform,
                    stationAxis,
                    authoritativeStart,
                    out startCandidateStation,
                    out startCandidatePt,
                    out startWidthDirection))
                {
                    double startError = Math.Abs(startCandidateStation - authoritativeStart);
                    // The tolerance test and the best-so-far test keep the closest in-tolerance
                    // edge to the start seen so far.
                    if (startError <= CurtainExactStationTolFt && startError <= bestStartError)
                    {
                        bestStartError = startError;
                        startRef = fc.Reference;
                        startStation = startCandidateStation;
                        // The stored point is flattened like every other station point, so it
                        // matches the station's plane.
                        startPt = FlattenV5(startCandidatePt);
                    }
                }

                double endCandidateStation;
                XYZ endCandidatePt;
                double endWidthDirection;
                if (TryGetVerticalBoundaryEdgeStationV5(
                    fc.Face,
                    fc.Transform,
                    stationAxis,
                    authoritativeEnd,
                    out endCandidateStation,
                    out endCandidatePt,
                    out endWidthDirection))
                {
                    double endError = Math.Abs(endCandidateStation - authoritativeEnd);
                    // Same selection as for the start, measured against the authoritative end
                    // station.
                    if (endError <= CurtainExactStationTolFt && endError <= bestEndError)
                    {
                        bestEndError = endError;
                        endRef = fc.Reference;
                        endStation = endCandidateStation;
                        endPt = FlattenV5(endCandidatePt);
                    }
                }
            }

            // Both ends must have a face within tolerance. A one-sided result clears any earlier
            // pair and is logged as not found.
            if (startRef == null || endRef == null)
            {
                candidate.AttemptedReferenceMethod = "curtain-wall-own-stable-end-faces";
                candidate.ReferencePairAccepted = false;
                candidate.ReferencePairRejectedReason = "own stable end faces not found";
                candidate.ResolvedStationsValid = false;
                ClearCurtainPermanentReferencesV5(candidate);
                LogCurtainReferenceAttemptV5(candidate);
                return false;
            }

            string stableStart = StableRefV5(doc, startRef);
            string stableEnd = StableRefV5(doc, endRef);
            // Both references must have stable representations, and those must differ. Equal
            // strings mean one face was picked for both ends, which cannot be dimensioned.
            if (string.IsNullOrEmpty(stableStart) || string.IsNullOrEmpty(stableEnd)
                || string.Equals(stableStart, stableEnd, StringComparison.Ordinal))
            {
                candidate.AttemptedReferenceMethod = "curtain-wall-own-stable-end-faces";
                candidate.ReferencePairAccepted = false;
                candidate.ReferencePairRejectedReason = "own end face references not distinct";
                candidate.ResolvedStationsValid = false;
                ClearCurtainPermanentReferencesV5(candidate);
                LogCurtainReferenceAttemptV5(candidate);
                return false;
            }

            // The pair is stored with its resolved stations and points, and then judged by the
            // shared finalize step under the same method name.
            AssignExactPairV5(candidate, startRef, endRef, startStation, endStation, startPt, endPt,
                "curtain-wall-own-stable-end-faces");
            return TryFinalizeCurtainPermanentPairV5(candidate, "curtain-wall-own-stable-end-faces");
        }

        /// <summary>
        /// Searches non-curtain walls visible in the plan whose location lines reach the
        /// authoritative start or end station. It picks the nearest vertical boundary-edge face for
        /// each end within AdjacentSearchTolFt, and validates and stores the pair. It also records
        /// which wall supplied each end. This method writes no log or rejection reason, so callers
        /// handle that.
        /// </summary>
        private static bool TryResolveCurtainAdjacentBasicWallFacesV5(
            Document doc,
            ViewPlan plan,
            OpeningCandidateV5 candidate,
            XYZ stationAxis,
            XYZ outwardDirection)
        {
            Wall wall = doc.GetElement(candidate.OpeningId) as Wall;
            if (wall == null)
            {
                return false;
            }

            EnsureCurtainAuthoritativeStationsV5(candidate);

            // StartStation and EndStation are used only if the authoritative flag is still unset
            // after the ensure call.
            double authoritativeStart = candidate.CurtainAuthoritativeMeasurement
                ? candidate.AuthoritativeStartStation
                : candidate.StartStation;
            double authoritativeEnd = candidate.CurtainAuthoritativeMeasurement
                ? candidate.AuthoritativeEndStation
                : candidate.EndStation;

            Reference bestStartRef = null;
            Reference bestEndRef = null;
            double bestStartStation = 0.0;
            double bestEndStation = 0.0;
            XYZ bestStartPt = null;
            XYZ bestEndPt = null;
            // Both best distances start at the search tolerance, so only faces within
            // AdjacentSearchTolFt can win. With <=, a later face wins a tie.
            double bestStartDist = AdjacentSearchTolFt;
            double bestEndDist = AdjacentSearchTolFt;
            long bestStartWallId = 0;
            long bestEndWallId = 0;

            // The collector is scoped to the plan view, so only walls visible in that view are
            // examined.
            foreach (Wall other in new FilteredElementCollector(doc, plan.Id).OfClass(typeof(Wall)).Cast<Wall>())
            {
                if (other == null || other.Id == wall.Id)
                {
                    continue;
                }

                try
                {
                    // Curtain walls are skipped, so only basic or stacked walls supply faces. If
                    // reading WallType throws, the wall is not skipped.
                    if (other.WallType != null && other.WallType.Kind == WallKind.Curtain)
                    {
                        continue;
                    }
                }
                catch
                {
                }

                Line otherLine;
                if (!TryGetWallLocationLineV5(other, out otherLine))
                {
                    continue;
                }

                // The wall's station span comes from its two flattened location-line endpoints,
                // ordered into minimum and maximum.
                double ev1 = FlattenV5(otherLine.GetEndPoint(0)).DotProduct(stationAxis);
                double ev2 = FlattenV5(otherLine.GetEndPoint(1)).DotProduct(stationAxis);
                double wallMinStation = Math.Min(ev1, ev2);
                double wallMaxStation = Math.Max(ev1, ev2);
                // The span, widened by the tolerance, must contain the station. Example with a 0.1
                // ft tolerance: a wall spanning 5..10 and a start at 10.02 give 10 >= 9.92 and 5
                // <= 10.12, so the wall overlaps the start.
                bool overlapsStart = wallMaxStation >= authoritativeStart - AdjacentSearchTolFt
                    && wallMinStation <= authoritativeStart + AdjacentSearchTolFt;
                bool overlapsEnd = wallMaxStation >= authoritativeEnd - AdjacentSearchTolFt
                    && wallMinStation <= authoritativeEnd + AdjacentSearchTolFt;
                // Walls near neither end are skipped before the more costly face collection.
                if (!overlapsStart && !overlapsEnd)
                {
                    continue;
                }

                foreach (FaceCandidateV5 fc in CollectVerticalStationFacesV5(doc, plan, other, stationAxis))
                {
                    double candidateStation;
                    XYZ candidatePt;
                    double candidateWidthDirection;
                    // When a wall overlaps both ends, the edge search aims at the start station.
                    // The found edge is still tested against each end below.
                    if (TryGetVerticalBoundaryEdgeStationV5(
                        fc.Face,
                        fc.Transform,
                        stationAxis,
                        overlapsStart ? authoritativeStart : authoritativeEnd,
                        out candidateStation,
                        out candidatePt,
                        out candidateWidthDirection))
                    {
                        if (overlapsStart)
                        {
                            double startError = Math.Abs(candidateStation - authoritativeStart);
                            // The nearest in-tolerance start face is kept, along with the id of
                            // the wall that owns it.
                            if (startError <= AdjacentSearchTolFt && startError <= bestStartDist)
                            {
                                bestStartDist = startError;
                                bestStartRef = fc.Reference;
                                bestStartStation = candidateStation;
                                bestStartPt = FlattenV5(candidatePt);
                                bestStartWallId = GalroLiaElementIdCompat.GetValue(other.Id);
                            }
                        }

                        if (overlapsEnd)
                        {
                            double endError = Math.Abs(candidateStation - authoritativeEnd);
                            // The end is chosen by the same rule, so one wall can supply both
                            // ends.
                            if (endError <= AdjacentSearchTolFt && endError <= bestEndDist)
                            {
                                bestEndDist = endError;
                                bestEndRef = fc.Reference;
                                bestEndStation = candidateStation;
                                bestEndPt = FlattenV5(candidatePt);
                                bestEndWallId = GalroLiaElementIdCompat.GetValue(other.Id);
                            }
                        }
                    }
                }
            }

            // Both ends must be found before validation.
            if (bestStartRef == null || bestEndRef == null)
            {
                return false;
            }

            // ValidateCurtainPairV5 must accept the pair against the authoritative stations, or
            // nothing is stored.
            if (!ValidateCurtainPairV5(
                doc,
                bestStartRef,
                bestEndRef,
                bestStartStation,
                bestEndStation,
                authoritativeStart,
                authoritativeEnd))
            {
                return false;
            }

            AssignExactPairV5(candidate, bestStartRef, bestEndRef, bestStartStation, bestEndStation,
                bestStartPt, bestEndPt, "adjacent-basic-wall-end-faces");

            // The wall ids are stored in station order, so CurtainStartFallbackWallId always
            // belongs to the lower of the two resolved stations.
            if (bestStartStation <= bestEndStation)
            {
                candidate.CurtainStartFallbackWallId = bestStartWallId;
                candidate.CurtainEndFallbackWallId = bestEndWallId;
            }
            else
            {
                candidate.CurtainStartFallbackWallId = bestEndWallId;
                candidate.CurtainEndFallbackWallId = bestStartWallId;
            }

            return true;
        }

        /// <summary>
        /// Finds mullions of the curtain grid whose centres lie within CurtainExactStationTolFt of
        /// the authoritative start or end. It takes each mullion's outer face toward that end and
        /// keeps the face nearest each station. The pair is then stored and finalized. Each early
        /// failure logs its own rejection reason.
        /// </summary>
        private static bool TryResolveCurtainBoundaryMullionsV5(
            Document doc,
            ViewPlan plan,
            OpeningCandidateV5 candidate,
            XYZ stationAxis)
        {
            Wall wall = doc.GetElement(candidate.OpeningId) as Wall;
            if (wall == null)
            {
                candidate.AttemptedReferenceMethod = "boundary-mullion-outer-faces";
                candidate.ReferencePairAccepted = false;
                candidate.ReferencePairRejectedReason = "curtain wall missing";
                candidate.ResolvedStationsValid = false;
                LogCurtainReferenceAttemptV5(candidate);
                return false;
            }

            EnsureCurtainAuthoritativeStationsV5(candidate);

            CurtainGrid grid = null;
            // Reading CurtainGrid can throw, and that is treated like a wall with no grid.
            try { grid = wall.CurtainGrid; } catch { grid = null; }
            if (grid == null)
            {
                candidate.AttemptedReferenceMethod = "boundary-mullion-outer-faces";
                candidate.ReferencePairAccepted = false;
                candidate.ReferencePairRejectedReason = "curtain grid missing";
                candidate.ResolvedStationsValid = false;
                LogCurtainReferenceAttemptV5(candidate);
                return false;
            }

            ICollection<ElementId> mullionIds = null;
            // An exception from GetMullionIds is treated the same as an empty mullion list.
            try { mullionIds = grid.GetMullionIds(); } catch { mullionIds = null; }
            if (mullionIds == null || mullionIds.Count == 0)
            {
                candidate.AttemptedReferenceMethod = "boundary-mullion-outer-faces";
                candidate.ReferencePairAccepted = false;
                candidate.ReferencePairRejectedReason = "no mullions on curtain grid";
                candidate.ResolvedStationsValid = false;
                LogCurtainReferenceAttemptV5(candidate);
                return false;
            }

            double authoritativeStart = candidate.AuthoritativeStartStation;
            double authoritativeEnd = candidate.AuthoritativeEndStation;
            Mullion bestStartMullion = null;
            Mullion bestEndMullion = null;
            Reference bestStartRef = null;
            Reference bestEndRef = null;
            double bestStartOffset = 0.0;
            double bestEndOffset = 0.0;
            XYZ bestStartPt = null;
            XYZ bestEndPt = null;
            // Best errors start at double.MaxValue, so any outer face the helper returns is
            // allowed. The nearness limit comes from the centre test below, not from these values.
            double bestStartError = double.MaxValue;
            double bestEndError = double.MaxValue;

            foreach (ElementId mullionId in mullionIds)
            {
                Mullion mullion = doc.GetElement(mullionId) as Mullion;
                if (mullion == null)
                {
                    continue;
                }

                double mullionCentreStation;
                if (!TryGetMullionCentreStationV5(mullion, stationAxis, out mullionCentreStation))
                {
                    continue;
                }

                // A mullion is a candidate for an end only if its centre station is within
                // CurtainExactStationTolFt of that end. A mullion can qualify for both ends.
                bool usableStart = Math.Abs(mullionCentreStation - authoritativeStart) <= CurtainExactStationTolFt;
                bool usableEnd = Math.Abs(mullionCentreStation - authoritativeEnd) <= CurtainExactStationTolFt;
                if (!usableStart && !usableEnd)
                {
                    continue;
                }

                Reference outerRef;
                double outerStation;
                XYZ outerPt;
                // The outer face is looked up toward the start station when the mullion is usable
                // at the start. Otherwise it is looked up toward the end station.
                if (!TryGetOuterMullionFaceStationV5(doc, plan, mullion, stationAxis,
                    usableStart ? authoritativeStart : authoritativeEnd, out outerRef, out outerStation, out outerPt))
                {
                    continue;
                }

                double offset;
                if (usableStart)
                {
                    offset = Math.Abs(outerStation - authoritativeStart);
                    // The comparison is strict, so at equal offset the first mullion in
                    // GetMullionIds order keeps the end.
                    if (offset < bestStartError)
                    {
                        bestStartError = offset;
                        bestStartMullion = mullion;
                        bestStartRef = outerRef;
                        bestStartOffset = outerStation;
                        bestStartPt = outerPt;
                    }
                }

                if (usableEnd)
                {
                    offset = Math.Abs(outerStation - authoritativeEnd);
                    if (offset < bestEndError)
                    {
                        bestEndError = offset;
                        bestEndMullion = mullion;
                        bestEndRef = outerRef;
                        bestEndOffset = outerStation;
                        bestEndPt = outerPt;
                    }
                }
            }

            // Both ends need a mullion and a reference. Otherwise any earlier pair is cleared and
            // the attempt is logged.
            if (bestStartMullion == null || bestEndMullion == null || bestStartRef == null || bestEndRef == null)
            {
                candidate.AttemptedReferenceMethod = "boundary-mullion-outer-faces";
                candidate.ReferencePairAccepted = false;
                candidate.ReferencePairRejectedReason = "boundary mullion pair not found";
                candidate.ResolvedStationsValid = false;
                ClearCurtainPermanentReferencesV5(candidate);
                LogCurtainReferenceAttemptV5(candidate);
                return false;
            }

            // When one mullion was picked for both ends, its two references must have distinct,
            // non-empty stable representations.
            if (bestStartMullion.Id == bestEndMullion.Id)
            {
                string startStable = StableRefV5(doc, bestStartRef);
                string endStable = StableRefV5(doc, bestEndRef);
                if (string.IsNullOrEmpty(startStable)
                    || string.Equals(startStable, endStable, StringComparison.Ordinal))
                {
                    candidate.AttemptedReferenceMethod = "boundary-mullion-outer-faces";
                    candidate.ReferencePairAccepted = false;
                    candidate.ReferencePairRejectedReason = "boundary mullion references not distinct";
                    candidate.ResolvedStationsValid = false;
                    ClearCurtainPermanentReferencesV5(candidate);
                    LogCurtainReferenceAttemptV5(candidate);
                    return false;
                }
            }

            ValidateCurtainPairV5(doc, bestStartRef, bestEndRef, bestStartOffset, bestEndOffset, authoritativeStart, authoritativeEnd);

            // The outer-face stations are stored as the pair's stations, and the finalize step
            // compares them with the authoritative ones.
            AssignExactPairV5(candidate, bestStartRef, bestEndRef, bestStartOffset, bestEndOffset, bestStartPt, bestEndPt,
                "boundary-mullion-outer-faces");
            return TryFinalizeCurtainPermanentPairV5(candidate, "boundary-mullion-outer-faces");
        }

        /// <summary>
        /// Returns the mullion's station along stationAxis. A LocationPoint is used when there is
        /// one. Otherwise the station is the average of the curve endpoints' stations, which equals
        /// the station of the curve's midpoint because the dot product is linear. Example:
        /// endpoints at stations 4.0 and 4.2 give 4.1.
        /// </summary>
        private static bool TryGetMullionCentreStationV5(Mullion mullion, XYZ stationAxis, out double station)
        {
            // The out value is 0 on every failure path, including an exception while reading the
            // location.
            station = 0.0;
            try
            {
                LocationPoint lp = mullion.Location as LocationPoint;
                if (lp != null && lp.Point != null)
                {
                    station = FlattenV5(lp.Point).DotProduct(stationAxis);
                    return true;
                }

                LocationCurve lc = mullion.Location as LocationCurve;
                if (lc != null && lc.Curve != null)
                {
                    XYZ e1 = FlattenV5(lc.Curve.GetEndPoint(0));
                    XYZ e2 = FlattenV5(lc.Curve.GetEndPoint(1));
                    station = (e1.DotProduct(stationAxis) + e2.DotProduct(stationAxis)) * 0.5;
                    return true;
                }
            }
            catch
            {
            }

            // There is no usable location, or reading it threw, so no station is returned.
            return false;
        }
    }
}
