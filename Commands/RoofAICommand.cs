/*
 * Draws roof graphics into a section, detail or elevation view, for one roof the user picks or, in
 * a true section view or a silent one-click run, for every roof whose upper section trace crosses
 * the view. Execute checks the licence first and then hands over to ExecuteLicensed, which checks
 * the view type and chooses between the picking path and ExecuteOneClickMultiRoof. The multi-roof
 * path collects roofs, keeps those whose trace has at least two distinct horizontal positions,
 * orders them by element id, and for each one classifies it, resolves two bearing points and calls
 * ExecuteRoofGraphicsForElement with interactive picks turned off. Every stage writes lines to an
 * audit text, which ends up in a static field and in a file in the temp folder. The classification
 * and audit-extras fields on the instance are read straight after each draw call, so they hold
 * whatever the latest draw left in them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using GeometryLine = Autodesk.Revit.DB.Line;
using RevitAIPlugin.Services;
using RevitAIPlugin.Shared;
using RevitAIPlugin.Shared.Licensing;
using RevitAIPlugin.Shared.Panels;
using DetectedRoofType = RevitAIPlugin.Commands.RoofAICommand.RoofTypeV2;
using MonoDrawResult = RevitAIPlugin.Commands.RoofAICommand.MonoSectionDrawResult;

namespace RevitAIPlugin.Commands
{
    [Transaction(TransactionMode.Manual)]
    public partial class RoofAICommand : IExternalCommand
    {
        #region Constants

        private const double ChordHalfDepthMm = 69.85;
        private const double WebHalfDepthMm = 44.45;
        private const double PurlinSizeMm = 50.0;
        private const double PurlinSpacingMm = 600.0;
        private const double RoofFinishGapMm = 40.0;
        private const double RoofFinishDefaultEaveExtendMm = 350.0;
        private const double RoofFinishRidgeGapCloseMm = 1.0;
        private const double SideFrameSpacingMm = 900.0;
        private const double SideVerticalVisibleWidthMm = 38.1;
        private const double SideRoofFinishThicknessMm = 40.0;
        /// <summary>
        /// Derived from the half depth, so it is 69.85 × 2 = 139.7 mm and follows ChordHalfDepthMm
        /// if that value changes.
        /// </summary>
        private const double SideChordFullDepthMm = ChordHalfDepthMm * 2.0;
        private const double MonoTopChordOffsetMm = 90.0;
        /// <summary>
        /// Tied to RoofFinishGapMm, so the mono finish zone is also 40 mm and changes whenever the
        /// finish gap does.
        /// </summary>
        private const double MonoRoofFinishZoneMm = RoofFinishGapMm;
        // One-click section debugging only. Leave disabled for production.
        private const bool RoofCutProfileDebugMode = false;
        /// <summary>
        /// Const switches are fixed at build time, so any branch guarded by them is settled when
        /// the code is built and cannot be turned on while Revit is running.
        /// </summary>
        private const bool RoofAiClassificationDebugMode = false;
        private const bool DetailedDiagnosticsEnabled = false;
        /// <summary>
        /// A gray level in the 0–255 range of a byte colour channel.
        /// </summary>
        private const byte BackPurlinLineGray = 145;
        private const double DefaultPitchDeg = 30.0;
        /// <summary>
        /// Lengths ending in Mm are in millimetres, and the code turns them into Revit's internal
        /// feet through MmToFeet before comparing them with geometry, as the bearing checks below
        /// do with 300 and 100 mm.
        /// </summary>
        private const double MaxWallSearchDistanceMm = 10000.0;
        private const string ComplexRoofNote = "TRUSS LAYOUT TO SPECIALIST DESIGN";
        private const string HipSpecialistNote = "HIP / JACK RAFTERS TO SPECIALIST DESIGN";
        /// <summary>
        /// The current and the legacy name of the same filled-region type are both kept, so either
        /// name can be matched.
        /// </summary>
        private const string SolidWhiteTimberRegionTypeName = "GALROLIA Roof - Solid White Timber";
        private const string SolidWhiteTimberRegionTypeNameLegacy = "Roof AI - Solid White Timber";
        private const string SideViewIntersectionDebugLabel = "AI_ROOF_INTERSECTION_LEVEL";

        #endregion

        #region Fields

        /// <summary>
        /// Counters and results held on the instance, so their values carry from one roof to the
        /// next within a run unless the drawing code resets them.
        /// </summary>
        private int _filledRegionsCreated = 0;
        private int _filledRegionsFailed = 0;
        private int _detailLinesCreated = 0;
        private RoofTypeClassification _roofTypeClassification = null;
        /// <summary>
        /// Stores the result of the latest mono section draw.
        /// </summary>
        private MonoDrawResult _lastMonoDrawResult = null;

        /// <summary>
        /// Written into a RevitAIPlugin subfolder of the temp path and overwritten on each
        /// one-click run.
        /// </summary>
        private const string MultiRoofAuditFileName = "GalroLiaRoofMultiElementAudit.txt";
        /// <summary>
        /// These two fixed ids are only checked for presence and reported as yes/no lines in the
        /// audit; nothing else depends on them.
        /// </summary>
        private const long HistoricalMelroliaRoofIdA = 444796L;
        private const long HistoricalMelroliaRoofIdB = 445865L;
        /// <summary>
        /// Millimetre tolerances for the mono bearing and support search; the mono-specific methods
        /// convert them to feet before use.
        /// </summary>
        private const double MonoMaxSupportZoneDepthMm = 600.0;
        private const double MonoPickInsetBelowTopMm = 10.0;
        private const double MonoStackStationTolMm = 150.0;
        private const double MonoBearingSearchUTolMm = 500.0;
        private const double MonoRoofSupportDomainTolMm = 450.0;
        private const double MonoFaceBearingToleranceMm = 25.0;

        #endregion

        #region Public diagnostics

        /// <summary>
        /// Never returns null: before any one-click run has saved an audit it gives an empty
        /// string.
        /// </summary>
        public static string LastMultiRoofAudit => s_lastMultiRoofAudit ?? "";

        #endregion

        #region Execute method

        /// <summary>
        /// The licence gate runs before the view or document is touched; an unlicensed run ends as
        /// Cancelled with a short message and draws nothing.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!GalroLiaLicenseGate.EnsureLicensed(commandData))
            {
                message = "GalroLia is not licensed.";
                return Result.Cancelled;
            }
            return ExecuteLicensed(commandData, ref message, elements);
        }

        /// <summary>
        /// Internal, so code elsewhere in the assembly can start the roof command without going
        /// through the licence gate again.
        /// </summary>
        internal Result ExecuteLicensed(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var uidoc = RevitCommandUtils.GetUidoc(commandData);
            var doc = uidoc.Document;

            try
            {
                var view = doc.ActiveView;
                // Any ViewSection instance passes, and so does any other view whose type is Detail
                // or Elevation; plans and 3D views are turned away with a failure dialog.
                if (!(view is ViewSection) && view.ViewType != ViewType.Detail && view.ViewType != ViewType.Elevation)
                {
                    GalroLiaUi.ShowFailure("GALROLIA Roof", "Run this command in a section, detail, or elevation view.");
                    return Result.Failed;
                }

                // One-click orchestration: draw only for every Roof that passes the same
                // section/roof intersection geometry test. Manual green/mono path is untouched.
                if (GalroLiaOneClickContext.SilentExecution
                    || (view is ViewSection vs && vs.ViewType == ViewType.Section))
                {
                    return ExecuteOneClickMultiRoof(doc, view, uidoc, ref message);
                }

                // No bearing points are given in advance on the picking path; the draw routine is
                // passed nulls and allowed to ask the user for picks.
                XYZ monoStationASeed = null;
                XYZ monoStationBSeed = null;

                // The filter limits picking to roofs; if the user presses Escape, PickObject
                // throws a cancellation exception, which the catch below turns into Cancelled.
                var pickReference = uidoc.Selection.PickObject(ObjectType.Element, new RoofSelectionFilter(), "Pick roof");
                var picked = doc.GetElement(pickReference.ElementId);
                if (picked == null)
                    return Result.Cancelled;

                return ExecuteRoofGraphicsForElement(doc, view, uidoc, picked, monoStationASeed, monoStationBSeed,
                    allowInteractivePicks: true, ref message);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }
            catch (System.OperationCanceledException)
            {
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                GalroLiaUi.ShowFailure("Exact Error", ex.ToString());
                return Result.Failed;
            }
        }

        /// <summary>One-click: draw only roofs that actually cut-cross the active section.</summary>
        private Result ExecuteOneClickMultiRoof(
            Document doc,
            View view,
            UIDocument uidoc,
            ref string message)
        {
            // Cleared first, so LastMultiRoofAudit returns an empty string until this run saves
            // its own audit.
            s_lastMultiRoofAudit = "";
            var audit = new StringBuilder();
            audit.AppendLine("GALROLIA ROOF MULTI-ELEMENT AUDIT");
            audit.AppendLine("----------------------------------");
            // The file path is used for saved documents; an unsaved document has an empty
            // PathName, so its title is used instead.
            audit.AppendLine("Document=" + (doc == null ? "" : (!string.IsNullOrEmpty(doc.PathName) ? doc.PathName : (doc.Title ?? ""))));
            audit.AppendLine("Timestamp=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            audit.AppendLine("ViewName=" + (view == null ? "" : (view.Name ?? "")));
            audit.AppendLine("ViewId=" + (view != null ? GalroLiaElementIdCompat.GetValue(view.Id).ToString() : "0"));
            audit.AppendLine("ViewType=" + (view != null ? view.ViewType.ToString() : ""));
            audit.AppendLine("SilentExecution=" + (GalroLiaOneClickContext.SilentExecution ? "yes" : "no"));
            audit.AppendLine("Section=" + (view == null ? "" : (view.Name ?? "")));

            // The candidate diagnostics and the section gate each build the upper trace for every
            // roof, so each roof is traced twice per run.
            var allRoofs = CollectProjectRoofs(doc);
            audit.AppendLine("RoofElementsVisible=" + allRoofs.Count);
            AppendHistoricalMelroliaRoofIdPresence(audit, allRoofs);
            AppendVisibleRoofCandidateDiagnostics(audit, allRoofs, view);

            var cutRoofs = CollectRoofsIntersectingSection(doc, view, allRoofs);
            audit.AppendLine("RoofElementsIntersectingSection=" + cutRoofs.Count);
            audit.AppendLine("CombinedGlobalFallVectorUsed=no");

            // When no roof passes the trace gate, the audit is still saved and the run ends as
            // Cancelled with a skip record, so the caller can see why nothing was drawn.
            if (cutRoofs.Count == 0)
            {
                message = "RoofNotPhysicallyCutBySection";
                audit.AppendLine("FailureStage=PhysicalCut");
                audit.AppendLine("RoofAIResult=Skipped");
                audit.AppendLine("FailureReason=" + message);
                audit.AppendLine("Action=Skip");
                audit.AppendLine("Reason=RoofNotPhysicallyCutBySection");
                audit.AppendLine("CommandResult=Cancelled");
                PersistMultiRoofAudit(audit);
                GalroLiaOneClickContext.RecordSkipped(
                    "RoofAI",
                    "Skipped — roof not physically cut by section " + (view == null ? "" : (view.Name ?? "")));
                return Result.Cancelled;
            }

            // lastType and lastReason are overwritten on each roof, so the final summary reports
            // only the most recent success or failure.
            int drawn = 0;
            int failed = 0;
            string lastType = "";
            string lastReason = "";
            var bearingDiagnostics = new StringBuilder();

            for (int i = 0; i < cutRoofs.Count; i++)
            {
                var entry = cutRoofs[i];
                Element roof = entry.Element;
                long roofId = roof != null ? GalroLiaElementIdCompat.GetValue(roof.Id) : 0L;

                audit.AppendLine("RoofId=" + roofId);
                audit.AppendLine("GeometryIntersectsSection=" + (entry.GeometryIntersectsSection ? "yes" : "no"));
                audit.AppendLine("IndependentClassification=yes");
                // Each roof is classified on its own, with no shared fall vector across roofs; it
                // counts as mono when either its family or its type is Mono.
                var silentClassification = RoofTypeClassifier.Classify(roof, view);
                bool monoClassified = silentClassification != null
                    && (silentClassification.Family == DetectedRoofType.Mono
                        || silentClassification.Type == DetectedRoofType.Mono);

                // Only the diagnostic text from this call is kept; its bearing points and reason
                // are thrown away, and the text is added to bearingDiagnostics.
                TryResolveUpperTraceSupports(
                    roof,
                    view,
                    out _,
                    out _,
                    out _,
                    out var preResolveDiagnosticText);

                string bearingReason = "";
                string preReason = preResolveDiagnosticText ?? "";
                string monoBearingDiagnostics = "";
                XYZ silentBearingL;
                XYZ silentBearingR;

                audit.AppendLine("BearingResolutionStarted=yes");

                bool bearingsOk;
                // Mono roofs use a resolver that also takes the document; all other roofs use the
                // general cascade with preferUpperTrace false, so the upper-trace step is not
                // repeated there.
                if (monoClassified)
                {
                    bearingsOk = TryResolveMonoGreenEquivalentBearings(
                        doc,
                        view,
                        roof,
                        out silentBearingL,
                        out silentBearingR,
                        out bearingReason,
                        out monoBearingDiagnostics);
                }
                else
                {
                    bearingsOk = TryResolveBearingsForRoof(
                        roof,
                        view,
                        preferUpperTrace: false,
                        out silentBearingL,
                        out silentBearingR,
                        out bearingReason);
                }

                if (!string.IsNullOrEmpty(preReason))
                {
                    bearingDiagnostics.AppendLine(preReason.TrimEnd());
                }

                if (!string.IsNullOrEmpty(monoBearingDiagnostics))
                {
                    bearingDiagnostics.AppendLine(monoBearingDiagnostics.TrimEnd());
                }

                // On a bearing failure the roof block still writes every audit key, with empty
                // values, so each roof block has the same shape; a skip is recorded and the loop
                // moves on to the next roof.
                if (!bearingsOk)
                {
                    failed++;
                    lastReason = string.IsNullOrEmpty(bearingReason)
                        ? "CouldNotResolveWallPlateBearingWalls"
                        : bearingReason;
                    audit.AppendLine("LowPoint=");
                    audit.AppendLine("HighPoint=");
                    audit.AppendLine("FallVector=");
                    audit.AppendLine("DetectedType=" + (silentClassification != null ? silentClassification.Type.ToString() : ""));
                    audit.AppendLine("Pitch=");
                    audit.AppendLine("BearingResolutionPassed=no");
                    audit.AppendLine("BearingFailureReason=" + lastReason);
                    audit.AppendLine("GraphicsCreationEntered=no");
                    audit.AppendLine("GraphicsCreated=no");
                    audit.AppendLine("FailureReason=" + lastReason);

                    GalroLiaOneClickContext.RecordSkipped(
                        "RoofAI",
                        "Roof " + (roof != null ? GalroLiaElementIdCompat.GetValue(roof.Id).ToString() : "?") + " skipped — " + lastReason);
                    continue;
                }

                string drawReason = "";
                bool allowMonoJackGable = monoClassified;

                audit.AppendLine("BearingResolutionPassed=yes");
                audit.AppendLine("BearingFailureReason=");
                audit.AppendLine("GraphicsCreationEntered=yes");

                // The resolved bearings take the place of the user picks, and
                // allowInteractivePicks false keeps the draw from prompting; drawReason receives
                // any failure message.
                Result drawResult = ExecuteRoofGraphicsForElement(
                    doc,
                    view,
                    uidoc,
                    roof,
                    silentBearingL,
                    silentBearingR,
                    allowInteractivePicks: false,
                    ref drawReason);

                // This reads the classification stored on the instance after the draw, not
                // silentClassification, so the type, pitch and fall written to the audit come from
                // whatever the draw call left in that field.
                var trace = _roofTypeClassification;
                string detectedType = trace != null ? trace.Type.ToString() : "";
                string pitchText = trace != null ? Math.Round(trace.PitchDegrees, 2).ToString("0.##") : "";
                string fallVectorText = "";
                if (trace != null && trace.RoofFallDirection != null && !trace.RoofFallDirection.IsZeroLength())
                {
                    XYZ fallNormalized = trace.RoofFallDirection.Normalize();
                    // Only the plan components of the normalized fall are written; for example a
                    // fall of (0.6, 0, 0.8) is logged as "0.6,0".
                    fallVectorText = fallNormalized.X.ToString("0.###") + "," + fallNormalized.Y.ToString("0.###");
                }

                string lowPointText = "";
                string highPointText = "";
                if (silentBearingL != null && silentBearingR != null)
                {
                    // Low and high are picked by horizontal position along the view's right
                    // direction, not by elevation. For example uL = 2 ft and uR = 5 ft make the
                    // left bearing low; if the two are equal, left is low and right is high.
                    var viewOrigin = view.Origin;
                    var viewRight = view.RightDirection.Normalize();
                    double uL = (silentBearingL - viewOrigin).DotProduct(viewRight);
                    double uR = (silentBearingR - viewOrigin).DotProduct(viewRight);
                    XYZ lowPoint = uL <= uR ? silentBearingL : silentBearingR;
                    XYZ highPoint = uL > uR ? silentBearingL : silentBearingR;
                    lowPointText = FormatXyzMm(lowPoint);
                    highPointText = FormatXyzMm(highPoint);
                }

                audit.AppendLine("LowPoint=" + lowPointText);
                audit.AppendLine("HighPoint=" + highPointText);
                audit.AppendLine("FallVector=" + fallVectorText);
                audit.AppendLine("DetectedType=" + detectedType);
                audit.AppendLine("Pitch=" + pitchText);
                // Extra lines left by the draw routine are copied into this roof's block; this is
                // read straight after the draw call, so it belongs to this roof.
                if (_lastRoofDrawAuditExtras.Length > 0)
                {
                    audit.Append(_lastRoofDrawAuditExtras.ToString());
                }

                if (drawResult == Result.Succeeded)
                {
                    drawn++;
                    lastType = detectedType;
                    audit.AppendLine("GraphicsCreated=yes");
                    audit.AppendLine("BearingResolutionPassed=yes");
                    audit.AppendLine("FailureReason=");
                    // The summary lines go into bearingDiagnostics only when the pre-resolve trace
                    // gave some text, which keeps them next to that roof's trace lines.
                    if (!string.IsNullOrEmpty(preReason))
                    {
                        bearingDiagnostics.AppendLine("DetectedType=" + detectedType);
                        bearingDiagnostics.AppendLine("GraphicsCreated=yes");
                        bearingDiagnostics.AppendLine("FailureReason=");
                    }
                }
                else
                {
                    failed++;
                    lastReason = string.IsNullOrEmpty(drawReason) ? drawResult.ToString() : drawReason;
                    audit.AppendLine("GraphicsCreated=no");
                    audit.AppendLine("RoofAIResult=Skipped");
                    audit.AppendLine("FailureReason=" + lastReason);
                }
            }

            // All bearing diagnostics are written after the last roof block, not inside each
            // block.
            if (bearingDiagnostics.Length > 0)
            {
                audit.AppendLine(bearingDiagnostics.ToString().TrimEnd());
            }

            // One drawn roof is enough for Succeeded; the info record gives the last detected type
            // and a count such as roofs=2/3.
            if (drawn > 0)
            {
                audit.AppendLine("FailureStage=");
                audit.AppendLine("CommandResult=Succeeded");
                PersistMultiRoofAudit(audit);
                if (!string.IsNullOrEmpty(lastType))
                {
                    GalroLiaOneClickContext.RecordInfo(
                        "RoofAI",
                        "DetectedRoofType=" + lastType + " roofs=" + drawn + "/" + cutRoofs.Count + " view=" + view.Name);
                }
                return Result.Succeeded;
            }

            // When no roof is drawn, the message keeps the last failure reason, yet the method
            // still returns Succeeded, writes CommandResult=Succeeded and records a skip rather
            // than a failure.
            message = string.IsNullOrEmpty(lastReason) ? "CouldNotResolveWallPlateBearingWalls" : lastReason;
            audit.AppendLine("FailureStage=BearingResolution");
            audit.AppendLine("FailureReason=" + message);
            audit.AppendLine("CommandResult=Succeeded");
            PersistMultiRoofAudit(audit);
            GalroLiaOneClickContext.RecordSkipped(
                "RoofAI",
                "No roof graphics — " + message);
            return Result.Succeeded;
        }

        /// <summary>Point format (mm) for audit files.</summary>
        private static string FormatXyzMm(XYZ p)
        {
            // Revit stores lengths in feet, so each coordinate is multiplied by 304.8 and rounded
            // to 0.1 mm; for example X = 1.5 ft is written as 457.2.
            if (p == null) return "";
            double mmPerFoot = 304.8;
            return Math.Round(p.X * mmPerFoot, 1).ToString() + "," +
                   Math.Round(p.Y * mmPerFoot, 1).ToString() + "," +
                   Math.Round(p.Z * mmPerFoot, 1).ToString();
        }

        private void PersistMultiRoofAudit(StringBuilder audit)
        {
            if (audit == null) return;
            // The static copy is set before the file write, so LastMultiRoofAudit still holds the
            // text even when writing the file throws and the error is swallowed.
            s_lastMultiRoofAudit = audit.ToString();
            try
            {
                string tempFolder = Path.Combine(Path.GetTempPath(), "RevitAIPlugin");
                if (!Directory.Exists(tempFolder)) Directory.CreateDirectory(tempFolder);
                File.WriteAllText(Path.Combine(tempFolder, MultiRoofAuditFileName), s_lastMultiRoofAudit, Encoding.UTF8);
            }
            catch
            {
                // Diagnostics only.
            }
        }

        /// <summary>
        /// Scans the collected roofs for the two fixed ids and writes one yes/no line for each; a
        /// null entry is skipped, and a null list reports both as no.
        /// </summary>
        private void AppendHistoricalMelroliaRoofIdPresence(StringBuilder audit, List<Element> allRoofs)
        {
            if (audit == null) return;
            bool hasA = false;
            bool hasB = false;
            if (allRoofs != null)
            {
                for (int i = 0; i < allRoofs.Count; i++)
                {
                    if (allRoofs[i] == null) continue;
                    long id = GalroLiaElementIdCompat.GetValue(allRoofs[i].Id);
                    if (id == HistoricalMelroliaRoofIdA) hasA = true;
                    if (id == HistoricalMelroliaRoofIdB) hasB = true;
                }
            }

            audit.AppendLine("HistoricalRoofId444796StillPresent=" + (hasA ? "yes" : "no"));
            audit.AppendLine("HistoricalRoofId445865StillPresent=" + (hasB ? "yes" : "no"));
        }

        /// <summary>
        /// Writes one block per collected roof with its id, type name, bounding box and trace
        /// result, and adds classification only for roofs that pass the physical-cut test.
        /// </summary>
        private void AppendVisibleRoofCandidateDiagnostics(StringBuilder audit, List<Element> allRoofs, View view)
        {
            if (audit == null) return;

            audit.AppendLine("ROOF CANDIDATES");
            audit.AppendLine("---------------");

            if (allRoofs == null || allRoofs.Count == 0)
            {
                audit.AppendLine("RoofCandidateCount=0");
                return;
            }

            for (int i = 0; i < allRoofs.Count; i++)
            {
                Element roof = allRoofs[i];
                long roofId = roof != null ? GalroLiaElementIdCompat.GetValue(roof.Id) : 0L;
                audit.AppendLine("RoofId=" + roofId);
                audit.AppendLine("RoofTypeName=" + GetRoofTypeName(roof));

                BoundingBoxXYZ bb = null;
                try
                {
                    if (roof != null)
                    {
                        // The model bounding box is tried first and the view-specific box only
                        // when that is null; if either call throws, the box lines are left blank
                        // rather than stopping the audit.
                        bb = roof.get_BoundingBox(null);
                        if (bb == null && view != null)
                        {
                            bb = roof.get_BoundingBox(view);
                        }
                    }
                }
                catch
                {
                    bb = null;
                }

                audit.AppendLine("RoofBBoxMin=" + (bb != null && bb.Min != null ? FormatXyzMm(bb.Min) : ""));
                audit.AppendLine("RoofBBoxMax=" + (bb != null && bb.Max != null ? FormatXyzMm(bb.Max) : ""));

                bool traced = TryBuildUpperRoofSectionTrace(
                    roof,
                    view,
                    out List<XYZ> tracePts,
                    out int widestCutCount,
                    out int uniqueU);
                int tracePointCount = tracePts != null ? tracePts.Count : 0;
                // This is the same acceptance rule as CollectRoofsIntersectingSection: the trace
                // succeeds and has at least two distinct horizontal positions and at least two
                // points.
                bool physicalCutAccepted = traced && uniqueU >= 2 && tracePointCount >= 2;

                audit.AppendLine("TraceSucceeded=" + (traced ? "yes" : "no"));
                audit.AppendLine("TracePointCount=" + tracePointCount);
                audit.AppendLine("UniqueUCount=" + uniqueU);
                audit.AppendLine("PhysicalCutAccepted=" + (physicalCutAccepted ? "yes" : "no"));
                audit.AppendLine("PhysicalCutRejectReason=" + (physicalCutAccepted ? "" : "RoofNotPhysicallyCutBySection"));

                if (physicalCutAccepted)
                {
                    var classification = RoofTypeClassifier.Classify(roof, view);
                    string detType = classification != null ? classification.Type.ToString() : "";
                    string pitchStr = "";
                    string fallStr = "";
                    if (classification != null)
                    {
                        pitchStr = Math.Round(classification.PitchDegrees, 2).ToString("0.##");
                        if (classification.RoofFallDirection != null && !classification.RoofFallDirection.IsZeroLength())
                        {
                            XYZ fall = classification.RoofFallDirection.Normalize();
                            fallStr = fall.X.ToString("0.###") + "," + fall.Y.ToString("0.###");
                        }
                    }
                    audit.AppendLine("DetectedType=" + detType);
                    audit.AppendLine("Pitch=" + pitchStr);
                    audit.AppendLine("FallVector=" + fallStr);
                }
            }
        }

        /// <summary>
        /// Prefers the name of the RoofBase type and falls back to the element's own name, giving
        /// an empty string for a null roof.
        /// </summary>
        private static string GetRoofTypeName(Element roof)
        {
            if (roof == null) return "";
            if (roof is RoofBase rb && rb.RoofType != null && !string.IsNullOrEmpty(rb.RoofType.Name))
                return rb.RoofType.Name;
            return roof.Name ?? "";
        }

        /// <summary>
        /// Queries roof instances by class first; only when that returns nothing does it query the
        /// roofs category, keeping elements that are RoofBase or FootPrintRoof.
        /// </summary>
        private static List<Element> CollectProjectRoofs(Document doc)
        {
            List<Element> roofs = new List<Element>();
            if (doc == null) return roofs;
            roofs = new FilteredElementCollector(doc)
                .OfClass(typeof(RoofBase))
                .WhereElementIsNotElementType()
                .ToElements()
                .Where(x => x is RoofBase || x.Category != null && GalroLiaElementIdCompat.GetValue(x.Category.Id) == (long)BuiltInCategory.OST_Roofs)
                .ToList();
            if (roofs.Count == 0)
            {
                roofs = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_Roofs)
                    .WhereElementIsNotElementType()
                    .ToElements()
                    .Where(x => x is RoofBase || x is FootPrintRoof)
                    .ToList();
            }

            return roofs;
        }

        /// <summary>
        /// One-click cut-selection gate. Uses the same upper-chord section trace as
        /// the cut profile, not full rough geometry or a loose bounding-box overlap.
        /// </summary>
        private List<CutRoofEntry> CollectRoofsIntersectingSection(Document doc, View view, List<Element> allRoofs)
        {
            var cutRoofs = new List<CutRoofEntry>();
            if (allRoofs == null) return cutRoofs;

            for (int i = 0; i < allRoofs.Count; i++)
            {
                Element roof = allRoofs[i];
                bool traced = TryBuildUpperRoofSectionTrace(
                    roof,
                    view,
                    out List<XYZ> tracePts,
                    out int widestCutCount,
                    out int uniqueU);

                if (!traced || uniqueU < 2 || tracePts == null || tracePts.Count < 2)
                {
                    continue;
                }

                cutRoofs.Add(new CutRoofEntry
                {
                    Element = roof,
                    UniqueUCount = uniqueU,
                    GeometryIntersectsSection = true
                });
            }

            // Sorting by element id makes the drawing and audit order follow ids rather than
            // collector order; an entry with a null element sorts as id 0 and comes first.
            return cutRoofs
                .OrderBy(x => x.Element != null ? GalroLiaElementIdCompat.GetValue(x.Element.Id) : 0L)
                .ToList();
        }

        /// <summary>
        /// This shorter overload turns on the upper-trace attempt first; the one-click loop calls
        /// the full overload with it off.
        /// </summary>
        private bool TryResolveBearingsForRoof(
            Element roof,
            View view,
            out XYZ leftRaw,
            out XYZ rightRaw,
            out string failureReason)
        {
            return TryResolveBearingsForRoof(
                roof,
                view,
                preferUpperTrace: true,
                out leftRaw,
                out rightRaw,
                out failureReason);
        }

        /// <summary>
        /// Tries bearing sources in order and returns at the first that gives two usable points:
        /// the upper trace if preferred, then the cut-rectangle bearings, then the extremes of the
        /// cut profile, then the projected bounding box. The out points may be non-null even when
        /// it returns false.
        /// </summary>
        private bool TryResolveBearingsForRoof(
            Element roof,
            View view,
            bool preferUpperTrace,
            out XYZ leftRaw,
            out XYZ rightRaw,
            out string failureReason)
        {
            leftRaw = null;
            rightRaw = null;
            failureReason = "";
            if (roof == null || view == null)
            {
                failureReason = "nullRoofOrView";
                return false;
            }

            if (preferUpperTrace
                && TryResolveUpperTraceSupports(roof, view, out leftRaw, out rightRaw, out failureReason, out string traceDiagnostics))
            {
                return true;
            }

            // Cut-rectangle bearings are accepted only when they are at least 300 mm apart along
            // the view's right direction, which is about 0.984 ft after MmToFeet.
            if (TryComputeRoofCutRectangle(roof, view, out _, out _, out var bearingLeft, out var bearingRight,
                    out _, out _, out _)
                && bearingLeft != null && bearingRight != null)
            {
                XYZ viewOrigin = view.Origin;
                XYZ viewRight = view.RightDirection.Normalize();
                double sUL = (bearingLeft - viewOrigin).DotProduct(viewRight);
                double sUR = (bearingRight - viewOrigin).DotProduct(viewRight);
                if (Math.Abs(sUR - sUL) >= MmToFeet(300.0))
                {
                    leftRaw = bearingLeft;
                    rightRaw = bearingRight;
                    return true;
                }
            }

            if (TryGetRoofCutProfilePoints(roof, view, out List<XYZ> profilePoints, out _, out _, out _)
                && profilePoints != null && profilePoints.Count >= 2)
            {
                XYZ viewOrigin = view.Origin;
                XYZ viewRight = view.RightDirection.Normalize();
                XYZ viewUp = view.UpDirection.Normalize();

                XYZ profileMin = null;
                XYZ profileMax = null;
                double bestMinS = double.MaxValue;
                double bestMaxS = double.MinValue;
                // Finds the leftmost and rightmost profile points along the view's right
                // direction; when two points lie within 1e-9 ft horizontally, the one higher along
                // the view's up direction wins.
                for (int i = 0; i < profilePoints.Count; i++)
                {
                    double s = (profilePoints[i] - viewOrigin).DotProduct(viewRight);
                    double nz = (profilePoints[i] - viewOrigin).DotProduct(viewUp);
                    if (s < bestMinS - 1e-9 || (Math.Abs(s - bestMinS) < 1e-9 && profileMin != null && nz > (profileMin - viewOrigin).DotProduct(viewUp)))
                    {
                        bestMinS = s;
                        profileMin = profilePoints[i];
                    }
                    if (s > bestMaxS + 1e-9 || (Math.Abs(s - bestMaxS) < 1e-9 && profileMax != null && nz > (profileMax - viewOrigin).DotProduct(viewUp)))
                    {
                        bestMaxS = s;
                        profileMax = profilePoints[i];
                    }
                    if (profileMin == null && Math.Abs(s - bestMinS) < 1e-9) profileMin = profilePoints[i];
                    if (profileMax == null && Math.Abs(s - bestMaxS) < 1e-9) profileMax = profilePoints[i];
                }

                // The profile extremes must also be at least 300 mm apart to be used.
                if (profileMin != null && profileMax != null && Math.Abs(bestMaxS - bestMinS) >= MmToFeet(300.0))
                {
                    leftRaw = profileMin;
                    rightRaw = profileMax;
                    return true;
                }

                // Otherwise the first and last profile points are taken in list order, not sorted,
                // and accepted when they are at least 100 mm apart horizontally. If they are
                // rejected they stay in the out values until the bounding-box step replaces them.
                leftRaw = profilePoints[0];
                rightRaw = profilePoints[profilePoints.Count - 1];
                double fallbackSpan = Math.Abs((rightRaw - viewOrigin).DotProduct(viewRight) - (leftRaw - viewOrigin).DotProduct(viewRight));
                if (fallbackSpan >= MmToFeet(100.0))
                {
                    return true;
                }
            }

            // The view-specific box is preferred and the model box is used when it is missing; if
            // both are null the method fails, and the out points may still hold the profile points
            // set above.
            var boundingBox = roof.get_BoundingBox(view) ?? roof.get_BoundingBox(null);
            if (boundingBox == null)
            {
                failureReason = "Could not resolve roof cut bearings";
                return false;
            }

            var origin = view.Origin;
            var viewRightFallback = view.RightDirection.Normalize();
            var viewUpFallback = view.UpDirection.Normalize();

            double minS = double.MaxValue;
            double maxS = double.MinValue;
            double minNz = double.MaxValue;

            XYZ[] corners = new[]
            {
                new XYZ(boundingBox.Min.X, boundingBox.Min.Y, boundingBox.Min.Z),
                new XYZ(boundingBox.Max.X, boundingBox.Min.Y, boundingBox.Min.Z),
                new XYZ(boundingBox.Min.X, boundingBox.Max.Y, boundingBox.Min.Z),
                new XYZ(boundingBox.Max.X, boundingBox.Max.Y, boundingBox.Min.Z),
                new XYZ(boundingBox.Min.X, boundingBox.Min.Y, boundingBox.Max.Z),
                new XYZ(boundingBox.Max.X, boundingBox.Min.Y, boundingBox.Max.Z),
                new XYZ(boundingBox.Min.X, boundingBox.Max.Y, boundingBox.Max.Z),
                new XYZ(boundingBox.Max.X, boundingBox.Max.Y, boundingBox.Max.Z)
            };

            for (int i = 0; i < corners.Length; i++)
            {
                // All eight box corners are projected onto the view plane and reduced to their
                // horizontal range and lowest up coordinate.
                XYZ projected = ProjectPointToViewPlane(view, corners[i]);
                double s = (projected - origin).DotProduct(viewRightFallback);
                double nz = (projected - origin).DotProduct(viewUpFallback);
                if (s < minS) minS = s;
                if (s > maxS) maxS = s;
                if (nz < minNz) minNz = nz;
            }

            // Both bearings sit at the lowest projected height, one at each horizontal end. For
            // example an s range of −2 to 8 ft with a lowest nz of 3 ft gives origin − 2·right +
            // 3·up and origin + 8·right + 3·up.
            leftRaw = origin + viewRightFallback * minS + viewUpFallback * minNz;
            rightRaw = origin + viewRightFallback * maxS + viewUpFallback * minNz;

            // A horizontal span under 100 mm (about 0.328 ft) is rejected, even though the out
            // points have already been set.
            if (Math.Abs(maxS - minS) < MmToFeet(100.0))
            {
                failureReason = "Support points are too close.";
                return false;
            }

            return true;
        }

        #endregion
    }
}
