using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitAIPlugin.Commands
{
    /// <summary>
    /// The records and kinds the roof pieces pass between them. Where pieces spell one of them differently, the
    /// other spellings are aliases of the one here (see the using lines of those pieces).
    /// </summary>
    public partial class RoofAICommand : IExternalCommand
    {
        /// <summary>Roof type; Gable comes first, as in RoofShape, whose values line up with these.</summary>
        internal enum RoofTypeV2 { Gable, Mono, Hip }

        /// <summary>The roof type as RoofTypeClassifier gives it.</summary>
        private enum RoofShape { Gable = RoofTypeV2.Gable, Mono = RoofTypeV2.Mono, Hip = RoofTypeV2.Hip }

        /// <summary>The kinds the records E and F hold.</summary>
        private enum H { }
        private enum e { }

        /// <summary>
        /// RoofTypeClassifier.Classify's result: the fields it fills, and the names the other pieces read
        /// them by. Type and ClassifiedRoofType start equal; a manual override changes ClassifiedRoofType.
        /// </summary>
        private sealed class RoofTypeClassification
        {
            public RoofShape ViewProfile, DetectedShape, ClassifiedShape;
            public bool IsManualOverride, UsedFallback, DominantOpposingPlanesDetected, IsEffectivelyFlat, IsConfident;
            public int DominantSlopeGroupCount;
            public double ClassificationConfidence, MonoPitchRad, PitchDegrees;
            public string DetectionMethod, Evidence;
            public XYZ DominantSlopeDirectionXY, AverageNormal;

            public RoofTypeV2 Type => (RoofTypeV2)DetectedShape;
            public RoofTypeV2 ClassifiedRoofType { get => (RoofTypeV2)ClassifiedShape; set => ClassifiedShape = (RoofShape)value; }
            /// <summary>The view-based (secondary) profile.</summary>
            public RoofTypeV2 Family => (RoofTypeV2)ViewProfile;
            public double SlopeAngleRadiansXY => MonoPitchRad;
            public double RoofPitchDeg => PitchDegrees;
            public XYZ RoofFallDirection => DominantSlopeDirectionXY;
        }

        internal sealed class CutRoofEntry
        {
            public Element Element;
            public int UniqueUCount;
            public bool GeometryIntersectsSection;
        }

        internal enum TrussGateOutcome { Cancelled, NoTruss, ProceedTruss }

        internal enum DetailPolylineProducer { HipSection01, HipSection02, HipSection02Choice }

        internal sealed class TrussPlan
        {
            public bool ShouldDrawTruss;
            public RoofTypeV2 RoofType;
            public GableSectionViewKind? DetailProducer;
            public DetailPolylineProducer? HipKind;
            public bool IsManualOverride;
            public bool UseDetectedWithoutRoofTypePrompt;
        }

        /// <summary>How a section meets a gable truss; A and B are the Front and Side answers of the view prompts.</summary>
        internal enum GableSectionViewKind { Front, Side, Uncertain, A = Front, B = Side }

        /// <summary>How a section meets a mono roof: A is across the slope (Front), B along it (Side).</summary>
        internal enum MonoSectionViewKind { Front, Side, Uncertain, A = Front, B = Side, Unknown = Uncertain }

        internal sealed class MonoSectionDrawResult
        {
            public bool Created;
            public int ComponentsCreated, FilledRegionsCreated, FilledRegionsFailed, DetailLinesCreated;
            public double MonoAlongAcrossInferredInches;
            public string MonoAlongAcrossPickedMode;
            public string Message, TopChordLineSource, TopChordDetectMethod, TopChordStatus;
            public bool Valid, HasPhantoms;
            public int ChordCount, WebCount, PurlinCount, Phantoms;

            public string OrientationDetected => MonoAlongAcrossPickedMode;
            public double OrientationAlignment => MonoAlongAcrossInferredInches;
            public string PitchLineSourceDetected => TopChordLineSource;
            public string GeometryMethod => TopChordDetectMethod;
            public bool DrawingSucceeded => Valid;
            public string FailureReason => Message;
            public int DrawnChordCount => ChordCount;
            public int DrawnWebCount => WebCount;
            public int OmittedWebCount => Phantoms;
        }

        /// <summary>The bearing pick made from a chosen support wall.</summary>
        internal sealed class MonoWallBearingTuple
        {
            public long WallId;
            public double U, BaseZ, TopZ;
            public XYZ Pick;
            public bool SolidOverlap, ProfileProxy, NominalBeamFits, BeamLevelOnWallSolid;

            public XYZ PickPoint => Pick;
            public XYZ PointOnRoofUndersideRaw => Pick;
        }

        internal sealed class GalroLiaEndBearingWallCandidate
        {
            public long WallId;
            public double WallCenterU, WallPlateTopZ, LocalRoofUndersideZAtWallU, WallRoofVerticalDifferenceMm;
            public bool Accepted;
        }

        internal enum HipSectionClassification { Uncertain, HipSection01Type2, HipSection02 }

        internal sealed class HipSection02ValidationResult
        {
            public HipSectionClassification Classification;
            public string Reason;
            public double TriangleSpanRatio;
            public int UpperPointCount;
            public bool HasUpperFlatTop;
            public XYZ DominantApexPoint;

            public HipSectionClassification ClassifiedType => Classification;
            public int UpperBoundaryPointCount => UpperPointCount;
            public bool HasHorizontalTopSegment => HasUpperFlatTop;
            public XYZ DominantApexForPolylines => DominantApexPoint;
            /// <summary>A full triangle draws Section 02, a Type 2 section Section 01; an uncertain one asks.</summary>
            public DetailPolylineProducer PreferredWorkflow =>
                Classification == HipSectionClassification.HipSection02 ? DetailPolylineProducer.HipSection02
                : Classification == HipSectionClassification.HipSection01Type2 ? DetailPolylineProducer.HipSection01
                : DetailPolylineProducer.HipSection02Choice;
        }

        internal enum Hip01ChordResolution { Section01Jack, Section02Repeat }

        /// <summary>A cut point as (u along the view's right, v along its up, the point).</summary>
        private static Tuple<double, double, XYZ> Hip01ViewUv(XYZ origin, XYZ rDir, XYZ uDir, XYZ p)
        {
            XYZ d = p - origin;
            return Tuple.Create(d.DotProduct(rDir), d.DotProduct(uDir), p);
        }

        /// <summary>
        /// The roof-cut bottom at u: the lowest cut point within the strip on each side of u, interpolated. False
        /// when the strip holds no cut point on one side.
        /// </summary>
        private static bool TryInterpolateVAtUOnCutPoints(List<Tuple<double, double, XYZ>> cutPoints, double u, double strip, out double v)
        {
            v = 0;
            if (cutPoints == null) return false;
            var near = cutPoints.Where(t => Math.Abs(t.Item1 - u) <= strip).ToList();
            var below = near.Where(t => t.Item1 <= u).OrderBy(t => t.Item2).FirstOrDefault();
            var above = near.Where(t => t.Item1 >= u).OrderBy(t => t.Item2).FirstOrDefault();
            if (below == null || above == null) return false;
            double du = above.Item1 - below.Item1;
            v = du < 1e-9 ? Math.Min(below.Item2, above.Item2) : below.Item2 + (above.Item2 - below.Item2) * (u - below.Item1) / du;
            return true;
        }
    }
}
