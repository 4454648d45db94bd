/*
 * Turns a selected roof into truss linework in a section view and gathers wall diagnostics for the
 * audit trail. ExecuteRoofGraphicsForElement classifies the roof and passes the result through
 * RunRoofTypeSelectionGate, which proceeds, stops or offers an override that
 * IsManualOverrideBlocked checks. It then creates the sketch plane in its own transaction, takes
 * the bearing points, derives span, rise and peak, and draws inside a second transaction.
 * DrawRoofByType sends the draw to the Mono, Hip or Gable routine, and the Hip routine picks
 * Section 01 or 02 from the cut's boundary chains. The fields _roofTypeClassification,
 * _lastMonoDrawResult, _lastRoofDrawFailureReason and _lastRoofDrawAuditExtras carry state between
 * these steps, and a non-empty failure reason rolls the whole draw back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAIPlugin.Shared;
using HipSection02ClassifyResult = RevitAIPlugin.Commands.RoofAICommand.HipSection02ValidationResult;
using MonoDrawResult = RevitAIPlugin.Commands.RoofAICommand.MonoSectionDrawResult;
using MonoWallStartCandidateAudit = RevitAIPlugin.Commands.RoofAICommand.SupportWallCandidate;

namespace RevitAIPlugin.Commands
{
    public partial class RoofAICommand : IExternalCommand
    {
        /// <summary>Appends the audit lines of one wall-plate start candidate.</summary>
        private static void AppendMonoWallPlateCandidateAudit(System.Text.StringBuilder sb, MonoWallStartCandidateAudit c)
        {
            // Nothing is written when either the builder or the candidate is null.
            if (sb == null || c == null)
                return;
            sb.AppendLine("WallId=" + c.WallId.ToString());
            // BaseZ and TopZ pass through FeetToMmTrace and are printed with at most three decimal
            // places.
            sb.AppendLine("BaseZMm=" + FeetToMmTrace(c.BaseZ).ToString("0.###"));
            sb.AppendLine("TopZMm=" + FeetToMmTrace(c.TopZ).ToString("0.###"));
            sb.AppendLine("BaseLevel=" + c.BaseLevelName);
            sb.AppendLine("TopLevel=" + c.TopLevelName);
            sb.AppendLine("DistanceTopBelowWallPlateMm=" + c.DistanceTopBelowWallPlateMm.ToString("0.###"));
            // Each rejection flag is printed as yes or no, so every candidate block has the same
            // set of keys.
            sb.AppendLine("TooFarBelowWallPlate=" + (c.CandidateRejectedTooFarBelowWallPlate ? "yes" : "no"));
            sb.AppendLine("StartsAtOrAboveWallPlate=" + (c.CandidateRejectedStartZAtOrAboveWallPlate ? "yes" : "no"));
            sb.AppendLine("ValidLowerBearingCandidate=" + (c.CandidateRejectedOtherwiseValidLowerBearingCandidate ? "yes" : "no"));
            sb.AppendLine("RejectedAsUpperParapet=" + (c.CandidateRejectedAsUpperParapet ? "yes" : "no"));
            sb.AppendLine("RejectReason=" + c.RejectReason);
        }

        /// <summary>
        /// Takes base and top from the wall's model bounding box, so they are the Z extents of its
        /// geometry and not its constraint levels. Returns false for a null wall, a missing box or
        /// an exception, and in those cases both outputs stay 0.
        /// </summary>
        private static bool TryGetWallWorldBaseTopZ(Wall wall, out double baseZ, out double topZ)
        {
            baseZ = 0;
            topZ = 0;
            if (wall == null)
                return false;
            try
            {
                var bb = wall.get_BoundingBox(null);
                if (bb != null)
                {
                    baseZ = bb.Min.Z;
                    topZ = bb.Max.Z;
                    // A box with equal min and max Z still counts as valid. An inverted box
                    // returns false but leaves its values in the outputs.
                    return topZ >= baseZ;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Fills level names and offsets on the candidate only from parameters that exist. Because
        /// exceptions are swallowed, a failure part way through can leave the candidate partly
        /// filled.
        /// </summary>
        private static void FillWallConstraintDiagnostics(Wall wall, MonoWallStartCandidateAudit c)
        {
            if (wall == null || c == null)
                return;
            try
            {
                var bL = wall.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT);
                // WALL_HEIGHT_TYPE holds the wall's top constraint level id. An unconnected wall
                // gives InvalidElementId, and TopLevelName then keeps whatever value it already
                // had.
                var tL = wall.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE);
                var bO = wall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET);
                var tO = wall.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET);
                if (bL != null && bL.AsElementId() != ElementId.InvalidElementId)
                {
                    var e = wall.Document.GetElement(bL.AsElementId());
                    // A level id that resolves to no element gives an empty name rather than null.
                    c.BaseLevelName = e?.Name ?? "";
                }

                if (tL != null && tL.AsElementId() != ElementId.InvalidElementId)
                {
                    var e = wall.Document.GetElement(tL.AsElementId());
                    c.TopLevelName = e?.Name ?? "";
                }

                // Offsets are stored in millimetres through FeetToMmTrace. A missing parameter
                // leaves the existing field value.
                if (bO != null)
                    c.BaseOffsetMm = FeetToMmTrace(bO.AsDouble());
                if (tO != null)
                    c.TopOffsetMm = FeetToMmTrace(tO.AsDouble());
            }
            catch { }
        }

        /// <summary>
        /// Measures the signed distance of each location-curve endpoint from the view plane along
        /// the view direction. Only the two endpoints are tested. Example: s0 = -2 and s1 = 3 give
        /// a product of -6, so the wall crosses. s0 = 0.5 and s1 = 4 with planeTol 1 do not cross,
        /// but they pass the tolerance test.
        /// </summary>
        private static bool WallLocationCrossesSectionPlane(Wall wall, View view, double planeTol)
        {
            if (wall == null || view == null)
                return false;
            try
            {
                // Walls without a bound location curve, such as non-curve locations, are never
                // treated as crossing.
                if (!(wall.Location is LocationCurve lc) || lc.Curve == null || !lc.Curve.IsBound)
                    return false;
                Autodesk.Revit.DB.XYZ pO = view.Origin;
                // The view direction is normalised so the dot products below are true distances in
                // feet, comparable with planeTol.
                Autodesk.Revit.DB.XYZ nV = view.ViewDirection.Normalize();
                Autodesk.Revit.DB.XYZ p0 = lc.Curve.GetEndPoint(0);
                Autodesk.Revit.DB.XYZ p1 = lc.Curve.GetEndPoint(1);
                double s0 = (p0 - pO).DotProduct(nV);
                double s1 = (p1 - pO).DotProduct(nV);
                // A product of zero means an endpoint lies exactly on the plane, which also counts
                // as crossing.
                if (s0 * s1 <= 0.0)
                    return true;
                return Math.Min(Math.Abs(s0), Math.Abs(s1)) <= planeTol;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Linearly interpolates v at station u along a polyline given as parallel lists. The scan
        /// expects us in ascending order, and vs needs at least as many entries as us. Values of u
        /// outside the range clamp to the end values. Example: us = [0, 10] and vs = [2, 6] at u =
        /// 2.5 give k = 0.25 and a result of 2 + 0.25·4 = 3.
        /// </summary>
        private static double SampleTraceV(List<double> us, List<double> vs, double u)
        {
            // Empty or null input yields 0, which callers cannot tell apart from a real zero
            // height.
            if (us == null || vs == null || us.Count == 0)
                return 0.0;
            if (us.Count == 1)
                return vs[0];
            if (u <= us[0])
                return vs[0];
            if (u >= us[us.Count - 1])
                return vs[vs.Count - 1];

            for (int i = 0; i < us.Count - 1; i++)
            {
                if (u >= us[i] && u <= us[i + 1])
                {
                    double d = us[i + 1] - us[i];
                    // A zero-length segment (duplicate stations) returns the segment's first v
                    // instead of dividing by zero.
                    double k = d < 1e-12 ? 0.0 : (u - us[i]) / d;
                    return vs[i] + k * (vs[i + 1] - vs[i]);
                }
            }
            // Reached only when no bracket is found, for example with unsorted stations or a NaN
            // u.
            return vs[vs.Count - 1];
        }

        /// <summary>
        /// Intersects the probe line with every solid of the wall, including solids inside instance
        /// geometry one level deep. It collects the endpoints of the segments that lie inside.
        /// hitTopV is the highest endpoint measured along up from origin, and hitStationU is the
        /// mean of all endpoints measured along right.
        /// </summary>
        private bool TryWallSolidHitVerticalProbe(Wall wall, Line probe, Autodesk.Revit.DB.XYZ origin, Autodesk.Revit.DB.XYZ right, Autodesk.Revit.DB.XYZ up,
            out double hitTopV, out double hitStationU)
        {
            // On failure hitTopV stays double.MinValue, so a caller that compares heights without
            // checking the return value will see it as below everything.
            hitTopV = double.MinValue;
            hitStationU = 0.0;
            if (wall == null || probe == null)
                return false;
            try
            {
                var opt = new Options { ComputeReferences = false, IncludeNonVisibleObjects = false };
                var ge = wall.get_Geometry(opt);
                if (ge == null)
                    return false;

                // CurveSegmentsInside returns only the parts of the probe that lie within the
                // solid, so each segment's endpoints mark where the probe enters and leaves the
                // wall.
                var iopt = new SolidCurveIntersectionOptions { ResultType = SolidCurveIntersectionMode.CurveSegmentsInside };
                bool found = false;
                double best = double.MinValue;
                double sumU = 0.0;
                int nHits = 0;

                // The local function adds into the captured found, best, sumU and nHits, so
                // results build up across all solids of the wall.
                void Take(Solid s)
                {
                    if (s == null)
                        return;
                    SolidCurveIntersection sci = s.IntersectWithCurve(probe, iopt);
                    if (sci == null)
                        return;
                    for (int x = 0; x < sci.SegmentCount; x++)
                    {
                        var cu = sci.GetCurveSegment(x);
                        if (cu == null || !cu.IsBound)
                            continue;
                        // Both endpoints of each segment count toward the average, so one segment
                        // adds two hits.
                        for (int ep = 0; ep < 2; ep++)
                        {
                            var pt = cu.GetEndPoint(ep);
                            var rel = pt - origin;
                            double tv = rel.DotProduct(up);
                            double tu = rel.DotProduct(right);
                            sumU += tu;
                            nHits++;
                            // The found flag lets the first endpoint set best even when its height
                            // is negative.
                            if (!found || tv > best)
                            {
                                found = true;
                                best = tv;
                            }
                        }
                    }
                }

                // Top-level solids are taken directly. GeometryInstance contents are expanded with
                // GetInstanceGeometry so they are in model coordinates like the probe.
                foreach (GeometryObject gObj in ge)
                {
                    if (gObj is Solid sol)
                        Take(sol);
                    if (!(gObj is GeometryInstance gInst))
                        continue;
                    var sub = gInst.GetInstanceGeometry();
                    if (sub == null)
                        continue;
                    foreach (GeometryObject so in sub)
                    {
                        if (so is Solid s)
                            Take(s);
                    }
                }

                if (!found)
                    return false;
                hitTopV = best;
                // Example: inside-segment endpoints at u = 1.0 and 1.4 give hitStationU = 1.2.
                hitStationU = nHits > 0 ? sumU / nHits : 0.0;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the right-axis station of the wall's location-curve midpoint after
        /// ProjectPointToViewPlane. It falls back to fallbackU when the wall has no location curve
        /// or an exception occurs.
        /// </summary>
        private double TryGetWallCentreUInSection(Wall wall, View view, Autodesk.Revit.DB.XYZ origin, Autodesk.Revit.DB.XYZ right, double fallbackU)
        {
            if (wall == null)
                return fallbackU;
            try
            {
                if (!(wall.Location is LocationCurve lc) || lc.Curve == null)
                    return fallbackU;
                // With normalised parameter 0.5 the point is halfway through the curve's parameter
                // range; for a straight wall this is its geometric midpoint.
                Autodesk.Revit.DB.XYZ pm = lc.Curve.Evaluate(0.5, true);
                Autodesk.Revit.DB.XYZ onPlane = ProjectPointToViewPlane(view, pm);
                return (onPlane - origin).DotProduct(right);
            }
            catch
            {
                return fallbackU;
            }
        }

        /// <summary>
        /// Convenience overload that always snaps bearings to the nearest wall.
        /// </summary>
        private Result ExecuteRoofGraphicsForElement(Document doc, View view, UIDocument uidoc, Element roof,
            Autodesk.Revit.DB.XYZ leftRaw, Autodesk.Revit.DB.XYZ rightRaw, bool allowInteractivePicks, ref string message)
        {
            return ExecuteRoofGraphicsForElement(doc, view, uidoc, roof, leftRaw, rightRaw, allowInteractivePicks, true, ref message);
        }

        private Result ExecuteRoofGraphicsForElement(Document doc, View view, UIDocument uidoc, Element roof,
            Autodesk.Revit.DB.XYZ leftRaw, Autodesk.Revit.DB.XYZ rightRaw, bool allowInteractivePicks, bool snapToNearestWall, ref string message)
        {
            // Starts from the classifier's pitch and may replace it with the mono pitch below.
            double pitchRad = RoofTypeClassifier.GetPitchRadians(roof, view);
            RoofTypeClassification classifiedType = RoofTypeClassifier.Classify(roof, view);
            // The classification object is stored before the gate. A manual override changes this
            // same instance, so later reports see the override. The mono result is cleared so an
            // earlier run's result cannot show up in this run's report.
            _roofTypeClassification = classifiedType;
            _lastMonoDrawResult = null;
            // Math.PI / 360 is 0.5°. The mono pitch is used only above that and only when either
            // type field says Mono.
            if (classifiedType != null && classifiedType.MonoPitchRad > Math.PI / 360.0 &&
                (classifiedType.ClassifiedRoofType == RoofTypeV2.Mono || classifiedType.Type == RoofTypeV2.Mono))
                pitchRad = classifiedType.MonoPitchRad;
            TrussPlan plan;
            var gateOut = RunRoofTypeSelectionGate(classifiedType, out plan);
            if (gateOut == TrussGateOutcome.Cancelled)
                return Result.Cancelled;
            if (gateOut == TrussGateOutcome.NoTruss)
            {
                if (allowInteractivePicks)
                    GalroLiaUi.ShowInfo("GALROLIA Roof", "No truss drawn.");
                return Result.Succeeded;
            }
            // Needed even after the gate: the plan starts with ShouldDrawTruss false, and only
            // BuildPlanForTrussDraw sets it true.
            if (!plan.ShouldDrawTruss)
            {
                if (allowInteractivePicks)
                    GalroLiaUi.ShowInfo("GALROLIA Roof", "No truss drawn.");
                return Result.Succeeded;
            }

            // Committed in a separate transaction so the view has a work plane before PickPoint
            // runs, since Revit refuses point picks in a view without one.
            using (var setTx = new Transaction(doc, "Set GALROLIA Roof Work Plane"))
            {
                setTx.Start();
                GetOrCreateSketchPlane(doc, view);
                setTx.Commit();
            }

            // Interactive picks replace the points passed in. In silent one-click runs the
            // caller's points are used as given. An Esc during picking raises an exception that
            // this method does not catch.
            if (allowInteractivePicks && !GalroLiaOneClickContext.SilentExecution)
            {
                leftRaw = uidoc.Selection.PickPoint("Pick LEFT truss bearing/support point");
                rightRaw = uidoc.Selection.PickPoint("Pick RIGHT truss bearing/support point");
            }

            NormalizeBearingsToLevel(doc, view, leftRaw, rightRaw, snapToNearestWall, out Autodesk.Revit.DB.XYZ left, out Autodesk.Revit.DB.XYZ right);

            double span = left.DistanceTo(right);
            // The span must be at least 100 mm, checked in feet after the points are converted to
            // bearings.
            if (span < MmToFeet(100))
            {
                message = "Support points are too close.";
                if (allowInteractivePicks)
                    GalroLiaUi.ShowFailure("GALROLIA Roof", message);
                return Result.Failed;
            }

            Autodesk.Revit.DB.XYZ mid = (left + right) * 0.5;
            // Mono rises over the full span, while Gable and Hip rise over half. Example: a 6000
            // mm span at 30° gives about 1732 mm for Gable and Hip, and about 3464 mm for Mono.
            double intendedRise = plan.RoofType == RoofTypeV2.Mono ? span * Math.Tan(pitchRad) : (span / 2.0) * Math.Tan(pitchRad);
            // The peak always sits above the span midpoint along the view's up direction,
            // including for Mono, where it reaches the routine as the ridge argument.
            Autodesk.Revit.DB.XYZ peak = mid + view.UpDirection.Normalize() * intendedRise;

            // Runs before the draw transaction opens, ahead of the failure-reason check that
            // follows DrawRoofByType.
            ResetRoofAiDiagnostics();
            using (var tx = new Transaction(doc, "GALROLIA Roof - Draw Fink Gable Truss"))
            {
                tx.Start();
                DrawRoofByType(doc, view, left, right, peak, mid, roof, plan, pitchRad);
                // Any failure reason set during drawing rolls back all linework from this
                // transaction and reports Cancelled rather than Failed.
                if (!string.IsNullOrEmpty(_lastRoofDrawFailureReason))
                {
                    tx.RollBack();
                    message = _lastRoofDrawFailureReason;
                    return Result.Cancelled;
                }
                tx.Commit();
            }

            RoofTypeV2 outcomeRoof = plan.RoofType;
            if (allowInteractivePicks)
                GalroLiaUi.ShowTransient("Roof detail complete");
            // The detected type is logged only for interactive runs inside an active one-click
            // context.
            if (GalroLiaOneClickContext.IsActive && allowInteractivePicks)
                GalroLiaOneClickContext.RecordInfo("RoofAI", "DetectedRoofType=" + outcomeRoof.ToString() + " view=" + view.Name);
            return Result.Succeeded;
        }

        /// <summary>
        /// Any value other than Gable or Mono is labelled Hip.
        /// </summary>
        private static string FormatTrussSafetyRoofLabel(RoofAICommand.RoofTypeV2 t)
        {
            if (t == RoofAICommand.RoofTypeV2.Gable)
                return "Gable";
            if (t == RoofAICommand.RoofTypeV2.Mono)
                return "Mono";
            return "Hip";
        }

        /// <summary>
        /// Every plan built here draws a truss, leaves DetailProducer and HipKind null for the draw
        /// routines to decide, and has IsManualOverride false even after an override.
        /// UseDetectedWithoutRoofTypePrompt is true in one-click or silent runs and later
        /// suppresses the Hip prompt.
        /// </summary>
        private static TrussPlan BuildPlanForTrussDraw(RoofAICommand.RoofTypeV2 roofType)
        {
            bool useDetected = GalroLiaOneClickContext.IsActive || GalroLiaOneClickContext.SilentExecution;
            return new TrussPlan
            {
                ShouldDrawTruss = true,
                RoofType = roofType,
                DetailProducer = null,
                HipKind = null,
                IsManualOverride = false,
                UseDetectedWithoutRoofTypePrompt = useDetected
            };
        }

        /// <summary>
        /// Development only: roof classification debug dialogs.
        /// </summary>
        private static bool AllowRoofDebugUi()
        {
            // In Clicks, always continue automatically. Roof type changes only via Advanced manual override menu (not this path).
            if (GalroLiaOneClickContext.IsActive || GalroLiaOneClickContext.SilentExecution)
                return false;
            // Both branches return false, so ShowRoofDebugDialog only records to the one-click log
            // and the Hip debug dialog is not shown.
            return false;
        }

        private static void ShowRoofDebugDialog(string title, string content)
        {
            if (!AllowRoofDebugUi())
            {
                // Outside an active one-click context the debug text is dropped.
                if (GalroLiaOneClickContext.IsActive)
                    GalroLiaOneClickContext.RecordInfo("RoofAI", title + ": " + content);
                return;
            }

            Autodesk.Revit.UI.TaskDialog.Show(title, content);
        }

        /// <summary>
        /// Silent: Proceed if confidence >= 60%; otherwise block (no plan). Interactive: 80% Proceed; 60–79% Proceed / Advanced / No truss; else Advanced / No truss.
        /// </summary>
        private TrussGateOutcome RunRoofTypeSelectionGate(RoofTypeClassification classification, out TrussPlan plan)
        {
            // Every return that does not proceed leaves this no-draw plan in place.
            plan = new TrussPlan { ShouldDrawTruss = false };
            if (classification == null)
                return TrussGateOutcome.Cancelled;

            // Confidence is clamped to [0, 1] before any threshold is applied, so 1.2 is treated
            // as 100%.
            double conf = classification.ClassificationConfidence;
            if (conf < 0.0)
                conf = 0.0;
            if (conf > 1.0)
                conf = 1.0;

            // Silent runs never show a dialog. At or above 60% they proceed; below it they record
            // a failure and cancel. Example: 0.55 logs "55%".
            if (GalroLiaOneClickContext.SilentExecution)
            {
                if (conf >= 0.6)
                {
                    plan = BuildPlanForTrussDraw(classification.ClassifiedRoofType);
                    return TrussGateOutcome.ProceedTruss;
                }

                GalroLiaOneClickContext.RecordFailed("RoofAI",
                    "Roof type could not be classified safely (confidence=" +
                    System.Math.Round(conf * 100.0, 0) + "%)");
                return TrussGateOutcome.Cancelled;
            }

            // Interactive confidence of 80% or more proceeds without asking.
            if (conf >= 0.8)
            {
                plan = BuildPlanForTrussDraw(classification.ClassifiedRoofType);
                return TrussGateOutcome.ProceedTruss;
            }

            // Between 60% and 80% the user may continue, override, skip the truss, or cancel.
            if (conf >= 0.6)
            {
                var td = new TaskDialog("GALROLIA Roof")
                {
                    MainInstruction = "Roof type detected: " + FormatTrussSafetyRoofLabel(classification.ClassifiedRoofType)
                };
                td.MainContent = "Confidence: " + System.Math.Round(conf * 100.0, 0) + "%\nEvidence: " + (classification.Evidence ?? string.Empty);
                td.CommonButtons = TaskDialogCommonButtons.Cancel;
                td.DefaultButton = TaskDialogResult.Cancel;
                td.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Continue with detected type");
                td.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Advanced manual override");
                td.AddCommandLink(TaskDialogCommandLinkId.CommandLink3, "No truss / roof only");
                TaskDialogResult r = td.Show();
                if (r == TaskDialogResult.Cancel)
                    return TrussGateOutcome.Cancelled;
                if (r == TaskDialogResult.CommandLink3)
                    return TrussGateOutcome.NoTruss;
                if (r == TaskDialogResult.CommandLink1)
                {
                    plan = BuildPlanForTrussDraw(classification.ClassifiedRoofType);
                    return TrussGateOutcome.ProceedTruss;
                }

                if (r == TaskDialogResult.CommandLink2)
                    return TryApplyAdvancedManualOverride(classification, out plan);
                // Any result not mapped above is treated as cancel.
                return TrussGateOutcome.Cancelled;
            }

            // Below 60% there is no option to continue with the detected type.
            var tdLow = new TaskDialog("GALROLIA Roof")
            {
                MainInstruction = "Roof type could not be classified safely"
            };
            tdLow.MainContent = "Confidence: " + System.Math.Round(conf * 100.0, 0) + "%\nEvidence: " + (classification.Evidence ?? string.Empty);
            tdLow.CommonButtons = TaskDialogCommonButtons.Cancel;
            tdLow.DefaultButton = TaskDialogResult.Cancel;
            tdLow.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Advanced manual override");
            tdLow.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "No truss / roof only");
            TaskDialogResult rLow = tdLow.Show();
            if (rLow == TaskDialogResult.Cancel)
                return TrussGateOutcome.Cancelled;
            if (rLow == TaskDialogResult.CommandLink2)
                return TrussGateOutcome.NoTruss;
            if (rLow == TaskDialogResult.CommandLink1)
                return TryApplyAdvancedManualOverride(classification, out plan);

            return TrussGateOutcome.Cancelled;
        }

        /// <summary>
        /// Shows Gable, Mono and Hip choices and validates the pick with IsManualOverrideBlocked.
        /// Only when accepted does it mark the classification as overridden and build a drawing
        /// plan.
        /// </summary>
        private TrussGateOutcome TryApplyAdvancedManualOverride(RoofTypeClassification classification, out TrussPlan plan)
        {
            plan = new TrussPlan { ShouldDrawTruss = false };
            var td = new TaskDialog("GALROLIA Roof");
            td.MainInstruction = "Advanced manual override";
            // Uses the raw, unclamped confidence for the percentage, unlike the gate.
            td.MainContent = "Detected: " +
                             FormatTrussSafetyRoofLabel(classification.ClassifiedRoofType) +
                             " (" + System.Math.Round(classification.ClassificationConfidence * 100.0, 0) + "%)\n" +
                             "Choose an override only when the automatic result is wrong.";
            td.CommonButtons = TaskDialogCommonButtons.Cancel;
            td.DefaultButton = TaskDialogResult.Cancel;
            td.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Gable");
            td.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Mono");
            td.AddCommandLink(TaskDialogCommandLinkId.CommandLink3, "Hip");
            TaskDialogResult r = td.Show();
            if (r == TaskDialogResult.Cancel)
                return TrussGateOutcome.Cancelled;
            RoofAICommand.RoofTypeV2 picked;
            if (r == TaskDialogResult.CommandLink1)
                picked = RoofAICommand.RoofTypeV2.Gable;
            else if (r == TaskDialogResult.CommandLink2)
                picked = RoofAICommand.RoofTypeV2.Mono;
            else if (r == TaskDialogResult.CommandLink3)
                picked = RoofAICommand.RoofTypeV2.Hip;
            else
                return TrussGateOutcome.Cancelled;

            // A blocked pick shows its reason, cancels, and leaves the classification unchanged.
            if (IsManualOverrideBlocked(classification, picked, out string blockReason))
            {
                Autodesk.Revit.UI.TaskDialog.Show("GALROLIA Roof",
                    "The selected override is incompatible with the detected roof geometry.\n\n" + blockReason);
                return TrussGateOutcome.Cancelled;
            }

            // Only ClassifiedRoofType changes; Type keeps the detected value, and the report label
            // reads Type.
            classification.IsManualOverride = true;
            classification.ClassifiedRoofType = picked;
            plan = BuildPlanForTrussDraw(picked);
            return TrussGateOutcome.ProceedTruss;
        }

        /// <summary>
        /// Rules are checked in order and the first match blocks. Example: confidence 0.7 with two
        /// opposing slope groups blocks Mono but allows Hip and Gable.
        /// </summary>
        private static bool IsManualOverrideBlocked(RoofTypeClassification classification, RoofAICommand.RoofTypeV2 chosen, out string reason)
        {
            reason = null;
            if (classification == null)
                return false;
            // A flat roof blocks Mono at any confidence, including below 60%.
            if (classification.IsEffectivelyFlat && chosen == RoofTypeV2.Mono)
            {
                reason = "The roof is effectively flat (pitch below 0.5°). A Mono timber truss override is blocked.";
                return true;
            }

            // Below 60% every other override is allowed, since the slope-group evidence is not
            // trusted.
            if (classification.ClassificationConfidence < 0.6)
                return false;

            int n = classification.DominantSlopeGroupCount;
            bool opposingOk = classification.DominantOpposingPlanesDetected;
            if (n >= 3 && (chosen == RoofTypeV2.Gable || chosen == RoofTypeV2.Mono))
            {
                reason = "Three or more significant roof slope groups were detected. Gable and Mono overrides are blocked.";
                return true;
            }

            if (n == 1 && (chosen == RoofTypeV2.Gable || chosen == RoofTypeV2.Hip))
            {
                reason = "One dominant roof slope group was detected. Gable and Hip overrides are blocked.";
                return true;
            }

            if (n == 2 && opposingOk && chosen == RoofTypeV2.Mono)
            {
                reason = "Two opposing principal roof planes were detected. Mono override is blocked.";
                return true;
            }

            // Reached with n = 0, 2 or any count not matched above; this last rule depends only on
            // confidence and the detected type.
            if (classification.ClassificationConfidence >= 0.8 &&
                classification.ClassifiedRoofType == RoofTypeV2.Hip &&
                chosen == RoofTypeV2.Gable)
            {
                reason = "High-confidence Hip / Complex geometry cannot be overridden to Gable.";
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds a plain-text summary; the pitch line appears only above 0.01°.
        /// </summary>
        private static string FormatRoofTypeClassificationReport(RoofTypeClassification c)
        {
            if (c == null)
                return "Roof type classification: n/a";
            var extra = c.RoofPitchDeg > 0.01
                ? "Detected pitch: " + Math.Round(c.RoofPitchDeg, 1) + " degrees\n"
                : string.Empty;
            return "Automatically detected roof type: " + FormatTrussSafetyRoofLabel(c.Type) + "\n" +
                   "Confidence: " + Math.Round(c.ClassificationConfidence * 100.0, 0) + "%\n" +
                   extra +
                   "Detection method: " + (c.DetectionMethod ?? "n/a") + "\n" +
                   "Dominant slope groups: " + c.DominantSlopeGroupCount + "\n" +
                   "Manual override used: " + (c.IsManualOverride ? "Yes" : "No") + "\n" +
                   "Evidence: " + (c.Evidence ?? string.Empty);
        }

        /// <summary>
        /// Returns an empty string when no mono result exists. The failure reason appears only for
        /// failed drawings, and TrimEnd removes the trailing newline.
        /// </summary>
        private static string FormatMonoDrawReport(MonoDrawResult r, RoofTypeClassification c)
        {
            if (r == null)
                return string.Empty;
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("Mono section orientation:");
            sb.AppendLine(r.OrientationDetected ?? "n/a");
            sb.AppendLine("Orientation alignment: " + Math.Round(r.OrientationAlignment, 3));
            sb.AppendLine("Pitch-line source:");
            sb.AppendLine(r.PitchLineSourceDetected ?? "n/a");
            sb.AppendLine("Mono drawing success: " + (r.DrawingSucceeded ? "Yes" : "No"));
            sb.AppendLine("Chords drawn: " + r.DrawnChordCount);
            sb.AppendLine("Webs drawn: " + r.DrawnWebCount);
            sb.AppendLine("Optional webs omitted: " + r.OmittedWebCount);
            if (!r.DrawingSucceeded && !string.IsNullOrEmpty(r.FailureReason))
                sb.AppendLine("Failure reason: " + r.FailureReason);
            if (!string.IsNullOrEmpty(r.GeometryMethod))
                sb.AppendLine("Geometry method: " + r.GeometryMethod);
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Mono and Hip are matched explicitly and any other type draws as Gable. Only the Mono
        /// path stores a result object; Gable receives no pitch.
        /// </summary>
        private void DrawRoofByType(Document doc, View view, Autodesk.Revit.DB.XYZ left, Autodesk.Revit.DB.XYZ right, Autodesk.Revit.DB.XYZ ridge, Autodesk.Revit.DB.XYZ midBottom, Element roof, TrussPlan plan, double pitchRad)
        {
            if (plan.RoofType == RoofTypeV2.Mono)
            {
                _lastMonoDrawResult = DrawMonoBySectionView(doc, view, left, right, ridge, roof, pitchRad, plan.DetailProducer, plan.UseDetectedWithoutRoofTypePrompt);
                return;
            }

            if (plan.RoofType == RoofTypeV2.Hip)
            {
                // The plan's HipKind, IsManualOverride and UseDetectedWithoutRoofTypePrompt fill
                // the forced kind, strict no-fallback and prompt-suppression parameters in that
                // order.
                DrawHipV1BySectionView(doc, view, left, right, ridge, roof, pitchRad, plan.HipKind, plan.IsManualOverride, plan.UseDetectedWithoutRoofTypePrompt);
                return;
            }

            DrawGableBySectionView(doc, view, left, right, ridge, roof, plan.DetailProducer, plan.UseDetectedWithoutRoofTypePrompt);
        }

        private void DrawHipV1BySectionView(Document doc, View view, Autodesk.Revit.DB.XYZ left, Autodesk.Revit.DB.XYZ right, Autodesk.Revit.DB.XYZ ridge, Element roof, double pitchRad,
            DetailPolylineProducer? forceHipKind = null, bool hipStrictNoFinkFallback = false, bool suppressInternalClassificationUi = false)
        {
            // Without both boundary chains the cut cannot be classified, so Section 01 is drawn
            // directly.
            if (!TryGetHipRoofBoundaryChainsForClassification(roof, view, out List<Tuple<double, double, Autodesk.Revit.DB.XYZ>> upperPts, out List<Tuple<double, double, Autodesk.Revit.DB.XYZ>> lowerPts, out _))
            {
                DrawHipSection01ChordsFromValidatedBoundary(doc, view, left, right, roof);
                return;
            }

            // Classification reads only the upper chain; the lower chain is used only by the
            // Section 02 draw.
            HipSection02ClassifyResult c = ClassifyHipTrussSectionForSection02(upperPts);
            if (AllowRoofDebugUi() && !suppressInternalClassificationUi)
            {
                ShowRoofDebugDialog("Roof AI - Hip classification (debug)",
                    "classified type: " + c.ClassifiedType + "\n" +
                    "upperBoundaryPointCount: " + c.UpperBoundaryPointCount + "\n" +
                    "hasHorizontalTopSegment: " + c.HasHorizontalTopSegment + "\n" +
                    "triangleSpanRatio: " + Math.Round(c.TriangleSpanRatio, 3));
            }

            DetailPolylineProducer hipChoice = c.PreferredWorkflow;
            // The classifier may leave the apex null; it is looked up below only when Section 02
            // is chosen.
            Autodesk.Revit.DB.XYZ dominantHipPeak = c.DominantApexForPolylines;
            if (forceHipKind.HasValue)
                hipChoice = forceHipKind.Value;
            else if (hipChoice == DetailPolylineProducer.HipSection02Choice && !suppressInternalClassificationUi)
            {
                // An ambiguous classification asks the user; with prompts suppressed it draws
                // Section 01. A forced kind from the plan skips the prompt entirely.
                if (PromptHipSection01Versus02Truss())
                {
                    hipChoice = DetailPolylineProducer.HipSection02;
                    if (dominantHipPeak == null)
                        TryGetDominantUpperApexForHipSection02(upperPts, out dominantHipPeak);
                }
                else
                    hipChoice = DetailPolylineProducer.HipSection01;
            }

            // Covers a forced Section 02 and a classifier that prefers Section 02 outright,
            // neither of which passes through the prompt branch.
            if (hipChoice == DetailPolylineProducer.HipSection02 && dominantHipPeak == null)
                TryGetDominantUpperApexForHipSection02(upperPts, out dominantHipPeak);

            // When no apex can be found, Section 02 is abandoned and the code falls through to
            // Section 01 below.
            if (hipChoice == DetailPolylineProducer.HipSection02 && dominantHipPeak != null)
            {
                // The apex only gates this branch; the draw itself works from the lower chain and
                // the bearings.
                if (TryDrawHipSection02TrussFromLowerBoundary(doc, view, left, right, roof, lowerPts))
                {
                    _lastRoofDrawAuditExtras.AppendLine("HipSection02GeometryValid=yes");
                    _lastRoofDrawAuditExtras.AppendLine("HipSubstituteFinkUsed=no");
                    return;
                }

                // Do not fall back to normal Fink when Hip Section 02 was chosen.
                _lastRoofDrawFailureReason = "IncompleteHipSection02TrussGeometry";
                // The failure reason set above makes ExecuteRoofGraphicsForElement roll back the
                // draw transaction.
                _lastRoofDrawAuditExtras.AppendLine("HipSection02GeometryValid=no");
                _lastRoofDrawAuditExtras.AppendLine("HipSubstituteFinkUsed=no");
                if (hipStrictNoFinkFallback && AllowRoofDebugUi())
                {
                    Autodesk.Revit.UI.TaskDialog.Show("GALROLIA Roof",
                        "Hip Section 02 could not be built from the roof cut. No fallback truss was drawn.");
                }
                return;
            }

            DrawHipSection01ChordsFromValidatedBoundary(doc, view, left, right, roof);
        }

        /// <summary>
        /// Upper and lower boundary chains of the roof cut in the section view, in view right/up coordinates.
        /// </summary>
        private bool TryGetHipRoofBoundaryChainsForClassification(
            Element roof,
            View view,
            out List<Tuple<double, double, Autodesk.Revit.DB.XYZ>> upperPts,
            out List<Tuple<double, double, Autodesk.Revit.DB.XYZ>> lowerPts,
            out int rejectedMixedCount)
        {
            // Outputs are null and the count is 0 on every early false return.
            upperPts = null;
            lowerPts = null;
            rejectedMixedCount = 0;
            // Fewer than four raw cut points cannot form separate upper and lower chains, so the
            // method rejects them.
            if (!TryGetRoofCutProfilePoints(roof, view, out List<Autodesk.Revit.DB.XYZ> cut, out _, out _, out int cutRaw)
                || cutRaw < 4)
                return false;

            var origin = view.Origin;
            var nR = view.RightDirection.Normalize();
            var nU = view.UpDirection.Normalize();
            // Each cut point becomes (u along right, v along up) relative to the view origin and
            // keeps its 3D point as the third item for later drawing.
            var pairs = cut.Select(p =>
            {
                var d = p - origin;
                return Tuple.Create(d.DotProduct(nR), d.DotProduct(nU), p);
            }).ToList();
            // Points closer than 0.5 mm in the section plane are merged before the chains are
            // built.
            var uv = CollapseUvDuplicatePoints(pairs, MmToFeet(0.5));
            // Success also requires both chains to be non-null, so callers can use them without
            // further checks.
            return TryBuildHipBoundaryChains(uv, out upperPts, out lowerPts, out rejectedMixedCount)
                   && upperPts != null && lowerPts != null;
        }
    }
}
