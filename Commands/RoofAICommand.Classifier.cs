/*
 * Classifies a roof as Mono, Gable or Hip from its 3D planar faces and estimates its pitch, and
 * also defines the data records and the roof-only selection filter that the rest of the command
 * uses. Classify drives the main path: CollectSlopeGroups walks the solids yielded by
 * CollectSolids, buckets sloped faces by the horizontal direction of their normals, and keeps the
 * groups large enough to count. Classify then turns the group count and area shares into a shape
 * and a confidence. ClassifyFromView gives a second, view-based opinion through
 * CountViewSlopeSides, which only nudges that confidence. GetPitchRadians and GetViewSlopeSign are
 * separate entry points that read the slope parameter or view geometry and fall back to fixed
 * defaults instead of throwing. No state is shared between calls; each call reads geometry afresh
 * from the element.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands
{
    public partial class RoofAICommand : IExternalCommand
    {
        /// <summary>
        /// Mutable per-wall record with public fields; every string field and string property
        /// starts as an empty string, not null. Role, the level names, the offsets and
        /// WallPlateJoinMm are auto-properties with their own storage, unlike the alias properties
        /// that forward to fields.
        /// </summary>
        internal sealed class SupportWallCandidate
        {
            public string cje = "";
            public string cjf = "";
            public double c;
            public double BaseZ;
            public double TopZ;
            public double b;
            public double cjg;
            public Wall Wall;
            public bool cjh;
            public bool cji;
            public bool cjj;
            public bool cjk;
            public string cjl = "";
            public string cjm = "";
            public bool InsideRoofDomain;
            public double NearestWallFaceToRoofEndMm;
            public string BearingAuthority = "";
            public string FaceBearingRoofEnd = "";
            public long WallId;
            public double CenterU;

            // The other names the pieces give some of the fields above; they are the same storage.
            public long WallIdValue { get => WallId; set => WallId = value; }
            public double U { get => CenterU; set => CenterU = value; }
            public double WallU { get => CenterU; set => CenterU = value; }
            public double BaseZFeet { get => BaseZ; set => BaseZ = value; }
            public double TopZFeet { get => TopZ; set => TopZ = value; }
            public double WallPlateTopZ { get => TopZ; set => TopZ = value; }
            public string Role { get; set; } = "";
            public string BaseLevelName { get; set; } = "";
            public string TopLevelName { get; set; } = "";
            public double BaseOffsetMm { get; set; }
            public double TopOffsetMm { get; set; }
            public double WallPlateJoinMm { get; set; }
            public double DistanceTopBelowWallPlateMm { get => WallPlateJoinMm; set => WallPlateJoinMm = value; }
            public bool StartsAtOrAbovePlate { get; set; }
            public bool CandidateRejectedStartZAtOrAboveWallPlate { get => StartsAtOrAbovePlate; set => StartsAtOrAbovePlate = value; }
            public bool TooFarBelowPlate { get; set; }
            public bool CandidateRejectedTooFarBelowWallPlate { get => TooFarBelowPlate; set => TooFarBelowPlate = value; }
            public bool RejectedTouchingWall { get; set; }
            public bool CandidateRejectedAsUpperParapet { get => RejectedTouchingWall; set => RejectedTouchingWall = value; }
            public bool ValidSupportCandidate { get; set; }
            public bool CandidateRejectedOtherwiseValidLowerBearingCandidate { get => ValidSupportCandidate; set => ValidSupportCandidate = value; }
            public string RejectedSupportReason { get; set; } = "";
            public string RejectReason { get => RejectedSupportReason; set => RejectedSupportReason = value; }
        }
        private sealed class c
        {
            public long A;
            public double a;
            public double B;
            public double cjq;
            public double b;
            public bool cjr;
        }
        internal sealed class SupportWallDiagnostic
        {
            public string cjs = "";
            public long A;
            public long a;
            public double cjt;
            public double cju;
            public double WallTopZmm;
            public double b;
            public double C;
            public double SectionDist;
            public bool InsideSection;
            public bool InsideDomain;
            public bool InMinZone;
            public bool InMaxZone;
            public double RoofUndersideZmm;
            public double GapMm;
            public bool cka;
            public bool ckb;
            public bool Physical;
            public bool ckd;
            public string cke = "";
            public string ckf = "";

            // The rejected-wall audit's own values; the root-cause check reads the fields above.
            public long RoofId { get; set; }
            public long WallId { get; set; }
            public string WallTypeName { get; set; } = "";
            public double WallLocU { get; set; }
            public double WallBaseZmm { get; set; }
            public double DistMinU { get; set; }
            public double DistMaxU { get; set; }
            public bool BBOverlap { get; set; }
            public bool SolidHit { get; set; }
            public bool Accepted { get; set; }
            public string Stage { get; set; } = "";
            public string Reason { get; set; } = "";
        }
        private sealed class E
        {
            public RoofShape ckg;
            public H? ckh;
            public e? cki;
            public bool a;
            public bool B;
            public bool A = true;
        }
        private sealed class F
        {
            public string ckk = "Uncertain";
            public e A;
            public XYZ ckj;
            public int ckl;
            public bool ckm;
            public double ckn;
        }
        /// <summary>
        /// An element passes if it is a RoofBase or, failing that, if its category id matches the
        /// Roofs built-in category, so roof-category elements that are not RoofBase are also
        /// admitted.
        /// </summary>
        private class RoofSelectionFilter : ISelectionFilter
        {
            public bool AllowElement(Element elem)
            {
                // Elements without a category are rejected here, before the category test reads
                // Category.Id.
                if (elem == null || elem.Category == null)
                    return false;
                if (elem is RoofBase)
                    return true;
                return GalroLiaElementIdCompat.CategoryIdEquals(elem.Category.Id,  BuiltInCategory.OST_Roofs);
            }

            /// <summary>
            /// Every reference on an allowed element is accepted; no face or edge filtering happens
            /// here.
            /// </summary>
            public bool AllowReference(Reference reference, XYZ position) { return true; }
        }

        private static class RoofTypeClassifier
        {
            /// <summary>
            /// Classifies the roof from its 3D geometry: every sloped planar face
            /// (tilt between 0.5° and 85° from horizontal) is grouped with faces whose
            /// horizontal normal direction lies within 10°, and the significant groups
            /// are counted by area. The view-based profile is used as a secondary
            /// check that adjusts the confidence but does not override the 3D result.
            /// </summary>
            public static RoofTypeClassification Classify(Element roof, View view)
            {
                // The view profile is computed before and independently of the 3D pass, so it is
                // available as the answer when geometry collection fails.
                RoofAICommand.RoofShape viewProfile = ClassifyFromView(roof, view);
                List<SlopeGroup> groups;
                double usableArea;
                string reason;
                // usableArea is the summed area of the significant groups only, not of all sloped
                // faces, so every share computed below is relative to that sum.
                bool collected = CollectSlopeGroups(roof, out groups, out usableArea, out reason);
                RoofTypeClassification result = new RoofTypeClassification();
                result.ViewProfile = viewProfile;
                // Flags are reset explicitly so each return path reports them false unless a later
                // branch sets them.
                result.IsManualOverride = false;
                result.UsedFallback = false;
                result.DominantOpposingPlanesDetected = false;
                result.IsEffectivelyFlat = false;
                // Every collection failure lands here, including an exception caught inside
                // CollectSlopeGroups whose message arrives in reason; the result is never
                // confident.
                if (!collected || groups == null || groups.Count == 0 || usableArea <= 1e-9)
                {
                    result.DetectedShape = viewProfile;
                    result.ClassifiedShape = viewProfile;
                    // The plane count is inferred from the profile value: 1 for Mono, 2 for the
                    // default value of RoofShape (Gable), and 3 otherwise.
                    result.DominantSlopeGroupCount = viewProfile == RoofShape.Mono ? 1 : viewProfile == default(RoofShape) ? 2 : 3;
                    result.ClassificationConfidence = 0.45;
                    result.IsConfident = false;
                    result.UsedFallback = true;
                    result.DetectionMethod = "fallback";
                    result.Evidence = "3D roof-plane classification unavailable" + (string.IsNullOrEmpty(reason) ? string.Empty : " (" + reason + ")") + "; secondary profile=" + FormatTrussSafetyRoofLabel((RoofTypeV2)viewProfile) + ".";
                    return result;
                }

                // Pitch, direction and average normal all come from the largest group only.
                SlopeGroup dominant = groups[0];
                for (int i = 1; i < groups.Count; i++)
                    if (groups[i].Area > dominant.Area) dominant = groups[i];
                // The pitch is the area-weighted mean tilt; for example, faces of area 30 and 10
                // at 0.5 and 0.6 rad give WeightedTilt 21 over Area 40, which is 0.525 rad (about
                // 30.1°).
                double pitchRad = dominant.Area > 1e-12 ? dominant.WeightedTilt / dominant.Area : 0.0;
                double pitchDeg = pitchRad * 180.0 / Math.PI;
                result.MonoPitchRad = pitchRad;
                result.PitchDegrees = pitchDeg;
                // The horizontal part of an upward normal points down the slope, so this is the
                // largest group's downslope direction in plan.
                result.DominantSlopeDirectionXY = dominant.Direction;
                if (dominant.Area > 1e-12)
                {
                    // The area-weighted sum of upward normals divided by area, then normalized; a
                    // zero-length result leaves AverageNormal unset.
                    XYZ averageNormal = new XYZ(dominant.WeightedNormalX / dominant.Area, dominant.WeightedNormalY / dominant.Area, dominant.WeightedNormalZ / dominant.Area);
                    if (!averageNormal.IsZeroLength()) result.AverageNormal = averageNormal.Normalize();
                }

                // A near-flat dominant pitch returns early with the flat flag, a Hip shape and
                // 0.35 confidence, and it skips the view comparison.
                if (pitchDeg < 0.5)
                {
                    result.IsEffectivelyFlat = true;
                    result.DetectedShape = RoofShape.Hip;
                    result.ClassifiedShape = RoofShape.Hip;
                    result.DominantSlopeGroupCount = groups.Count;
                    result.ClassificationConfidence = 0.35;
                    result.IsConfident = false;
                    result.DetectionMethod = "3D roof planes";
                    result.Evidence = "Dominant pitch " + Math.Round(pitchDeg, 2) + "° is below 0.5° — flat/unsupported roof (no automatic Mono truss).";
                    return result;
                }

                int groupCount = groups.Count;

                result.DominantSlopeGroupCount = groupCount;
                bool opposing = false;
                RoofShape roofType;
                double confidence;
                string summary;

                if (groupCount == 1)
                {
                    roofType = RoofShape.Mono;
                    // With a single significant group, usableArea equals that group's area, so
                    // share is 1 and confidence is 0.97 before the view adjustment.
                    double share = groups[0].Area / usableArea;
                    // Pitches below 1° keep the Mono shape but take a flat 0.55. That reaches the
                    // 0.6 confident threshold only if the view profile agrees (0.61); a differing
                    // profile gives 0.55 × 0.85 ≈ 0.47.
                    if (pitchDeg < 1.0)
                    {
                        confidence = 0.55;
                        summary = "One shallow sloping face-direction group at " + Math.Round(pitchDeg, 1) + "° (low-confidence shallow roof).";
                    }
                    else
                    {
                        confidence = 0.82 + 0.15 * Math.Min(1.0, share);
                        summary = "One dominant sloping face-direction group at " + Math.Round(pitchDeg, 1) + "° (" + Math.Round(share * 100.0, 0) + "% of usable roof area).";
                    }
                }
                else if (groupCount == 2)
                {
                    // Group directions are unit horizontal vectors, so the angle lies in 0–180°;
                    // the two slopes of a symmetric pitched roof face about 180° apart.
                    double angle = AngleBetweenDeg(groups[0].Direction, groups[1].Direction);
                    // Whether the pair counts as opposing is decided by comparing that angle in
                    // degrees with the MonoStackStationTolMm constant.
                    opposing = angle >= MonoStackStationTolMm;
                    result.DominantOpposingPlanesDetected = opposing;
                    if (opposing)
                    {
                        roofType = RoofShape.Gable;
                        double firstShare = groups[0].Area / usableArea;
                        double secondShare = groups[1].Area / usableArea;
                        // Only these two groups make up usableArea, so the shares sum to 1 and the
                        // base is 0.90; an angle of 165° or more adds 0.05 for 0.95.
                        confidence = 0.78 + 0.12 * Math.Min(firstShare + secondShare, 1.0);
                        if (angle >= 165.0) confidence += 0.05;
                        summary = "Two opposing principal roof planes (angle " + Math.Round(angle, 0) + "°). Areas " + Math.Round(firstShare * 100.0, 0) + "% / " + Math.Round(secondShare * 100.0, 0) + "%.";
                    }
                    else
                    {
                        // Two groups that are not opposed are reported as Hip at 0.7. That falls
                        // to 0.595, below the confident threshold, whenever the view profile
                        // differs.
                        roofType = RoofShape.Hip;
                        confidence = 0.7;
                        summary = "Two significant slope groups that are not opposing (angle " + Math.Round(angle, 0) + "°) — Hip / Complex.";
                    }
                }
                else
                {
                    roofType = RoofShape.Hip;
                    // Three groups give 0.82 and four give 0.85; seven or more reach the cap of
                    // 0.94.
                    confidence = 0.82 + Math.Min(0.12, (groupCount - 3) * 0.03);
                    summary = groupCount + " significant slope-direction groups — Hip / Complex.";
                }

                // ClassifyFromView yields only Mono or Gable, so a Hip result always takes the
                // else branch; for three groups, 0.82 becomes Math.Max(0.8, 0.79) = 0.8.
                if (viewProfile == roofType)
                {
                    confidence = Math.Min(1.0, confidence + 0.06);
                    summary += " Secondary profile agrees (" + FormatTrussSafetyRoofLabel((RoofTypeV2)viewProfile) + ").";
                }
                else
                {
                    summary += " Secondary profile=" + FormatTrussSafetyRoofLabel((RoofTypeV2)viewProfile) + " (does not override 3D).";
                    // A confidence at or above 0.8 loses 0.03 but never drops below 0.8, so a
                    // strong 3D result stays confident. Lower ones are scaled by 0.85, for example
                    // 0.7 becomes 0.595.
                    if (confidence >= 0.8) confidence = Math.Max(0.8, confidence - 0.03);
                    else confidence *= 0.85;
                }

                // The clamp keeps the reported confidence within 0–1 on every branch.
                if (confidence < 0.0) confidence = 0.0;
                if (confidence > 1.0) confidence = 1.0;

                result.DetectedShape = roofType;
                result.ClassifiedShape = roofType;
                result.ClassificationConfidence = confidence;
                // 0.6 is the threshold for IsConfident. The fallback and flat cases always leave
                // it false.
                result.IsConfident = confidence >= 0.6;
                result.DetectionMethod = "3D roof planes";
                result.Evidence = summary;
                // This rewrites the same value set in the two-group branch, and stays false on
                // every path except an opposing pair.
                result.DominantOpposingPlanesDetected = opposing;
                return result;
            }

            /// <summary>
            /// Returns false with a reason instead of throwing in these cases: a null roof, no
            /// geometry, no sloped faces, zero area, or any exception caught below. On success,
            /// groups is non-empty and sorted by descending area.
            /// </summary>
            private static bool CollectSlopeGroups(Element roof, out List<SlopeGroup> groups, out double totalGroupArea, out string reason)
            {
                groups = new List<SlopeGroup>();
                totalGroupArea = 0.0;
                reason = null;
                if (roof == null) { reason = "null roof"; return false; }

                try
                {
                    // No view is set on these options, so the faces come from model geometry and
                    // do not depend on what the active view shows.
                    GeometryElement geometry = roof.get_Geometry(new Options
                    {
                        DetailLevel = ViewDetailLevel.Medium,
                        IncludeNonVisibleObjects = false,
                        ComputeReferences = false
                    });
                    if (geometry == null) { reason = "no geometry"; return false; }

                    List<SlopeGroup> collected = new List<SlopeGroup>();

                    foreach (Solid solid in CollectSolids(geometry))
                    {
                        if (solid == null || solid.Faces == null || solid.Volume <= 1e-9) continue;

                        foreach (Face face in solid.Faces)
                        {
                            PlanarFace planar = face as PlanarFace;
                            if (planar == null || face.Area <= 1e-6) continue;
                            XYZ normal = planar.FaceNormal;
                            if (normal == null || normal.IsZeroLength()) continue;
                            normal = normal.Normalize();
                            // Ensure upward-facing normal.
                            if (normal.Z < 0.0) normal = normal.Negate();
                            // Tilt is the normal's angle from vertical, which equals the face's
                            // slope from horizontal; for example, normal (0.5, 0, 0.866) gives
                            // atan2(0.5, 0.866) = 30°.
                            double tilt = Math.Atan2(Math.Sqrt(normal.X * normal.X + normal.Y * normal.Y), Math.Abs(normal.Z));
                            double tiltDeg = tilt * 180.0 / Math.PI;
                            // Keep sloped roof planes only.
                            if (tiltDeg < 0.5 || tiltDeg > 85.0) continue;
                            // Faces under 0.5° or over 85° were dropped above; the horizontal part
                            // of the normal is the key used for grouping.
                            XYZ direction = new XYZ(normal.X, normal.Y, 0);
                            if (direction.GetLength() < 1e-9) continue;
                            direction = direction.Normalize();
                            bool merged = false;
                            for (int index = 0; index < collected.Count; index++)
                            {
                                // A face joins the first existing group within 10° (0.1745 rad) of
                                // that group's current direction. Matching is greedy and depends
                                // on face order, because each merge shifts the group's direction.
                                if (collected[index].Direction.AngleTo(direction) <= 0.17453292519943295)
                                {
                                    double previousArea = collected[index].Area;
                                    double newArea = previousArea + face.Area;
                                    // The direction becomes the area-weighted blend of the old
                                    // direction and the new face, so larger faces pull it more; it
                                    // is flattened and renormalized to stay a horizontal unit
                                    // vector.
                                    XYZ blended = collected[index].Direction * previousArea + direction * face.Area;
                                    XYZ flattened = new XYZ(blended.X, blended.Y, 0);
                                    if (flattened.GetLength() > 1e-9) collected[index].Direction = flattened.Normalize();
                                    collected[index].Area = newArea;
                                    collected[index].WeightedTilt += tilt * face.Area;
                                    collected[index].WeightedNormalX += normal.X * face.Area;
                                    collected[index].WeightedNormalY += normal.Y * face.Area;
                                    collected[index].WeightedNormalZ += normal.Z * face.Area;
                                    merged = true;
                                    break;
                                }
                            }
                            if (!merged)
                                collected.Add(new SlopeGroup
                                {
                                    Direction = direction,
                                    Area = face.Area,
                                    WeightedTilt = tilt * face.Area,
                                    WeightedNormalX = normal.X * face.Area,
                                    WeightedNormalY = normal.Y * face.Area,
                                    WeightedNormalZ = normal.Z * face.Area
                                });
                        }
                    }

                    if (collected.Count == 0) { reason = "no usable sloped faces"; return false; }

                    double totalArea = 0.0;
                    for (int i = 0; i < collected.Count; i++) totalArea += collected[i].Area;
                    if (totalArea <= 1e-9) { reason = "zero usable area"; return false; }

                    // Groups below 6% of the total sloped area are discarded; with groups of area
                    // 40, 40 and 5, the last is 5.9% and is dropped, leaving a usable area of 80.
                    List<SlopeGroup> significant = new List<SlopeGroup>();
                    for (int i = 0; i < collected.Count; i++)
                        if (collected[i].Area / totalArea >= 0.06) significant.Add(collected[i]);
                    // Every group can be under 6% only when there are at least seventeen groups;
                    // then the largest one alone is kept, so the result is never empty.
                    if (significant.Count == 0)
                    {
                        SlopeGroup largest = collected[0];
                        for (int i = 1; i < collected.Count; i++)
                            if (collected[i].Area > largest.Area) largest = collected[i];
                        significant.Add(largest);
                    }
                    // Sorted largest-first, so groups[0] is the biggest group when Classify reads
                    // it.
                    significant.Sort((first, second) => second.Area.CompareTo(first.Area));
                    double significantArea = 0.0;
                    for (int i = 0; i < significant.Count; i++) significantArea += significant[i].Area;
                    groups = significant;
                    totalGroupArea = significantArea;
                    return true;
                }
                catch (Exception ex)
                {
                    // Any Revit API exception during geometry traversal becomes a false return,
                    // with its message as the reason.
                    reason = ex.Message;
                    return false;
                }
            }

            /// <summary>
            /// Running totals for one direction bucket; dividing the weighted sums by Area gives
            /// the mean tilt and the mean normal.
            /// </summary>
            private sealed class SlopeGroup
            {
                public XYZ Direction;
                public double Area;
                public double WeightedTilt;
                public double WeightedNormalX;
                public double WeightedNormalY;
                public double WeightedNormalZ;
            }

            // Angle between two unit vectors in degrees (0-180°).
            private static double AngleBetweenDeg(XYZ first, XYZ second)
            {
                // Null inputs yield 0°, which Classify treats as not opposing.
                if (first == null || second == null) return 0.0;
                double dot = first.DotProduct(second);
                // Clamping keeps Acos from returning NaN when rounding pushes the dot product just
                // past ±1.
                if (dot > 1.0) dot = 1.0;
                if (dot < -1.0) dot = -1.0;
                return Math.Acos(dot) * 180.0 / Math.PI;
            }

            /// <summary>
            /// Zero or one visible sloped side maps to Mono, two sides map to Gable, and more map to
            /// Hip. CountViewSlopeSides never returns more than 2.
            /// </summary>
            public static RoofShape ClassifyFromView(Element roof, View view)
            {
                int sides = CountViewSlopeSides(roof, view);
                if (sides <= 1) return RoofAICommand.RoofShape.Mono;
                if (sides == 2) return RoofAICommand.RoofShape.Gable;
                return RoofAICommand.RoofShape.Hip;
            }

            /// <summary>
            /// Returns the sign of the largest view-geometry face's normal component along the
            /// view's right direction. It returns +1 when there is no geometry, when no face has a
            /// right component of at least 0.01, or when an exception occurs.
            /// </summary>
            public static int GetViewSlopeSign(Element roof, View view)
            {
                try
                {
                    GeometryElement geometry = roof.get_Geometry(new Options
                    {
                        DetailLevel = ViewDetailLevel.Medium,
                        IncludeNonVisibleObjects = false,
                        ComputeReferences = false,
                        View = view
                    });
                    if (geometry == null) return 1;
                    XYZ right = view.RightDirection.Normalize();
                    double largestArea = 0.0;
                    double facing = 1.0;

                    foreach (Solid solid in CollectSolids(geometry))
                    {
                        foreach (Face face in solid.Faces)
                        {
                            PlanarFace planar = face as PlanarFace;
                            if (planar == null || planar.Area <= 0.0) continue;
                            double dot = planar.FaceNormal.Normalize().DotProduct(right);
                            // Faces whose normals are almost perpendicular to the view's right
                            // direction carry no left/right sign and are skipped.
                            if (System.Math.Abs(dot) < 0.01) continue;
                            if (planar.Area > largestArea)
                            {
                                largestArea = planar.Area;
                                facing = dot;
                            }
                        }
                    }

                    return facing >= 0.0 ? 1 : -1;
                }
                catch
                {
                    return 1;
                }
            }

            public static double GetPitchRadians(Element roof, View view)
            {
                // Sources are tried in order: the slope parameter, then view-based geometry, then
                // the DefaultPitchDeg constant converted to radians. Exceptions from either source
                // fall through to that default.
                if (roof == null) return DegToRad(RoofAICommand.DefaultPitchDeg);
                try
                {
                    double pitch;
                    if (TryGetSlopeParameter(roof, out pitch)) return pitch;
                    double measured;
                    if (TryGetPitchFromGeometry(roof, view, out measured)) return measured;
                }
                catch
                {
                }
                return DegToRad(RoofAICommand.DefaultPitchDeg);
            }

            /// <summary>
            /// Reports whether sloped faces in the view geometry face the view's right, left or
            /// both, giving 1 or 2. Missing geometry, no qualifying face or an exception returns 2,
            /// so ClassifyFromView then reports Gable.
            /// </summary>
            private static int CountViewSlopeSides(Element roof, View view)
            {
                try
                {
                    GeometryElement geometry = roof.get_Geometry(new Options
                    {
                        DetailLevel = ViewDetailLevel.Medium,
                        IncludeNonVisibleObjects = false,
                        ComputeReferences = false,
                        View = view
                    });
                    if (geometry == null) return 2;
                    XYZ right = view.RightDirection.Normalize();
                    XYZ up = view.UpDirection.Normalize();
                    XYZ viewDirection = view.ViewDirection.Normalize();
                    bool facesRight = false;
                    bool facesLeft = false;

                    foreach (Solid solid in CollectSolids(geometry))
                    {
                        foreach (Face face in solid.Faces)
                        {
                            PlanarFace planar = face as PlanarFace;
                            // Faces smaller than 0.2 in Revit's internal area unit (square feet)
                            // are ignored.
                            if (planar == null || planar.Area < 0.2) continue;
                            XYZ normal = planar.FaceNormal.Normalize();
                            double upDot = normal.DotProduct(up);
                            double rightDot = normal.DotProduct(right);
                            double viewDot = System.Math.Abs(normal.DotProduct(viewDirection));
                            double tiltDeg = System.Math.Atan2(System.Math.Sqrt(normal.X * normal.X + normal.Y * normal.Y), System.Math.Abs(normal.Z)) * 180.0 / Math.PI;
                            // Tilt here is measured against world Z, not the view; faces under 1°
                            // or over 85° are dropped.
                            if (tiltDeg < 1.0 || tiltDeg > 85.0) continue;
                            // Faces nearly facing the viewer (|cos| above 0.92, within about 23°)
                            // show no left/right slope in the view and are skipped.
                            if (viewDot > 0.92) continue;
                            // Faces pointing almost straight along the view's up direction, with
                            // no right component, are skipped as well.
                            if (System.Math.Abs(rightDot) < 0.01 && System.Math.Abs(upDot) > 0.98) continue;
                            // A right component of exactly zero counts as facing right.
                            if (rightDot >= 0.0) facesRight = true;
                            else facesLeft = true;
                        }
                    }

                    int sides = 0;
                    if (facesRight) sides++;
                    if (facesLeft) sides++;
                    if (sides == 0) return 2;
                    return sides;
                }
                catch
                {
                    return 2;
                }
            }

            // ROOF_SLOPE is stored as a rise/run ratio; the result is a pitch in radians.
            private static bool TryGetSlopeParameter(Element roof, out double pitch)
            {
                pitch = 0.0;
                // The built-in ROOF_SLOPE parameter is tried first, then a parameter named Slope.
                Parameter slope = roof.get_Parameter(BuiltInParameter.ROOF_SLOPE) ?? roof.LookupParameter("Slope");
                if (slope == null || !slope.HasValue) return false;
                double value = slope.AsDouble();
                if (value <= 0.0) return false;
                // Ratio parameter — arctangent.
                if (value > 0.0 && value <= 1.5)
                {
                    pitch = System.Math.Atan(value);
                    return true;
                }
                // Some graphic/element parameters may already be DEGREES.
                if (value > 1.5 && value <= 89.0)
                {
                    pitch = DegToRad(value);
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Fallback when the slope parameter is missing or unreadable: measures the
            /// pitch (in radians) of the largest suitable planar face relative to the
            /// current view's right and up directions.
            /// </summary>
            private static bool TryGetPitchFromGeometry(Element roof, View view, out double pitch)
            {
                // There is no exception handling here; GetPitchRadians screens null roofs and
                // catches failures from this call.
                pitch = 0.0;
                if (view == null) return false;
                GeometryElement geometry = roof.get_Geometry(new Options
                {
                    DetailLevel = ViewDetailLevel.Medium,
                    IncludeNonVisibleObjects = false,
                    ComputeReferences = false,
                    View = view
                });
                if (geometry == null) return false;

                XYZ right = view.RightDirection.Normalize();
                XYZ up = view.UpDirection.Normalize();
                XYZ viewDirection = view.ViewDirection.Normalize();

                double largestArea = 0.0;
                double largestPitch = 0.0;

                foreach (Solid solid in CollectSolids(geometry))
                {
                    if (solid == null || solid.Faces == null || solid.Faces.Size == 0) continue;
                    foreach (Face face in solid.Faces)
                    {
                        PlanarFace planar = face as PlanarFace;
                        if (planar == null || planar.Area <= 0.0) continue;
                        XYZ normal = planar.FaceNormal.Normalize();
                        // Faces whose normals lie almost along the view's up or view direction are
                        // skipped, since their slope cannot be measured in the view plane.
                        if (System.Math.Abs(normal.DotProduct(up)) > 0.98 || System.Math.Abs(normal.DotProduct(viewDirection)) > 0.98) continue;
                        double rightDot = normal.DotProduct(right);
                        double upDot = normal.DotProduct(up);
                        if (System.Math.Abs(upDot) < 1e-6) continue;
                        // The pitch is the normal's in-view angle from up; rightDot 0.5 and upDot
                        // 0.866 give atan(0.577) = 30°.
                        double facePitch = System.Math.Atan(System.Math.Abs(rightDot / upDot));
                        // Only pitches between 5° and 75° count, and the pitch of the largest such
                        // face is the one returned.
                        if (facePitch < DegToRad(5.0) || facePitch > DegToRad(75.0)) continue;
                        if (planar.Area > largestArea)
                        {
                            largestArea = planar.Area;
                            largestPitch = facePitch;
                        }
                    }
                }

                // With no qualifying face, largestArea stays 0 and failure is reported, so
                // GetPitchRadians falls back to its default pitch.
                if (largestArea <= 0.0) return false;
                pitch = largestPitch;
                return true;
            }

            /// <summary>
            /// Yields solids that have at least one face and a volume above 1e-9. It recurses into
            /// GeometryInstance contents through GetInstanceGeometry, which returns them in model
            /// coordinates; other geometry objects such as curves are skipped.
            /// </summary>
            private static IEnumerable<Solid> CollectSolids(GeometryElement geometry)
            {
                if (geometry == null) yield break;

                foreach (GeometryObject item in geometry)
                {
                    if (item is Solid solid && solid.Faces != null && solid.Faces.Size > 0 && solid.Volume > 1e-9)
                    {
                        yield return solid;
                    }
                    else if (item is GeometryInstance instance)
                    {
                        GeometryElement instanceGeometry = instance.GetInstanceGeometry();
                        // A null instance geometry is skipped rather than ending the enumeration.
                        if (instanceGeometry == null) continue;
                        foreach (Solid nested in CollectSolids(instanceGeometry))
                            yield return nested;
                    }
                }
            }

            private static double DegToRad(double degrees) { return degrees * Math.PI / 180.0; }
        }
    }
}
