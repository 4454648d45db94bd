/*
 * Writes a plain-text diagnostics log from an elevation report and runs a per-view cleanup pass
 * over the plugin's generated elevations. RunElevationCleanupPass walks the report items and skips
 * any view that is unaligned, unverified, a template or not a plugin elevation. It cleans each
 * remaining view with CleanupArchitecturalElevation inside its own SubTransaction, then recounts
 * principal geometry and either commits and bumps report counters or rolls the view back.
 * CleanupArchitecturalElevation sets the ground height and crop from house shell and roof corners
 * projected into crop-local coordinates, then runs hiding, grid, level, ground, tagging and
 * curtain-wall passes in a fixed order. WriteElevationDiagnosticsLog later prints the shared
 * report and item objects, and calls AppendCleanupDiagnostics for each item's cleanup fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using RevitAIPlugin.Shared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Item = RevitAIPlugin.Commands.ElevationAICommand.ElevationItem;
using Report = RevitAIPlugin.Commands.ElevationAICommand.ElevationReport;

namespace RevitAIPlugin.Commands
{
    public partial class ElevationAICommand : IExternalCommand
    {
        /// <summary>
        /// Compact machine-readable trace (always written) for compass regressions.
        /// </summary>
        private static void WriteElevationDiagnosticsLog(Report report)
        {
            // Any failure here, whether building the path, formatting a value or writing the file,
            // is swallowed by the empty catch, so logging never interrupts the command;
            // report.diagnosticsPath is only updated after the write succeeds.
            try
            {
                // A non-empty diagnosticsPath on the report wins; otherwise the log goes to a
                // fixed file name in the user temp folder, so runs without a path overwrite the
                // same temp file.
                string path = null;
                if (report != null && !string.IsNullOrEmpty(report.diagnosticsPath))
                    path = report.diagnosticsPath;
                else
                    path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "RevitAI_ElevationDiagnostics.log");

                var sb = new System.Text.StringBuilder();
                sb.AppendLine("RevitAI Elevation Diagnostics");
                // Local time with millisecond precision is written right under the title line.
                sb.AppendLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                sb.AppendLine();

                // Every section header is written even when report is null, so the log keeps the
                // same skeleton with empty section bodies.
                sb.AppendLine("COMPASS");
                if (report != null)
                {
                    sb.AppendLine("- ActiveProjectLocation name: " + report.pprName);
                    sb.AppendLine("- ProjectPosition angle radians: " + report.pprAngleRadians.ToString("0.000000"));
                    sb.AppendLine("- ProjectPosition angle degrees: " + report.pprAngleDegrees.ToString("0.000"));
                    sb.AppendLine("- Compass source: " + report.compassSource);
                    sb.AppendLine("- North vector: " + report.nDir);
                    sb.AppendLine("- East vector: " + report.eDir);
                    sb.AppendLine("- South vector: " + report.sDir);
                    sb.AppendLine("- West vector: " + report.wDir);
                    sb.AppendLine("- Compass handedness passed: " + (report.compassHandednessPassed ? "Yes" : "No"));
                }
                sb.AppendLine();

                sb.AppendLine("BUILDING AXES");
                if (report != null)
                {
                    sb.AppendLine("- axisA: " + report.axisAText);
                    sb.AppendLine("- axisB: " + report.axisBText);
                    // A dot product near 0.000000 means the two building axes are perpendicular; a
                    // value near ±1 means they are nearly parallel.
                    sb.AppendLine("- axisA dot axisB: " + report.axisADotB.ToString("0.000000"));
                    sb.AppendLine("- accepted building element count: " + report.acceptedBuildingElements.ToString());
                    sb.AppendLine("- minA/maxA: " + report.minA.ToString("0.000") + " / " + report.maxA.ToString("0.000"));
                    sb.AppendLine("- minB/maxB: " + report.minB.ToString("0.000") + " / " + report.maxB.ToString("0.000"));
                    sb.AppendLine("- calculated building centre: " + report.buildingCentreText);
                }
                sb.AppendLine();

                sb.AppendLine("COMPASS MAPPING");
                if (report != null)
                {
                    // Each of the four signed building-axis directions is printed with the compass
                    // name it was assigned.
                    sb.AppendLine("- +A → " + report.posAAssignedCompass);
                    sb.AppendLine("- -A → " + report.negAAssignedCompass);
                    sb.AppendLine("- +B → " + report.posBAssignedCompass);
                    sb.AppendLine("- -B → " + report.negBAssignedCompass);
                    sb.AppendLine("- near-45-degree assignment: " + (report.near45Detected ? "Yes" : "No"));
                }
                sb.AppendLine();

                sb.AppendLine("PHYSICAL SIDES");
                if (report != null && report.items != null)
                {
                    // Null items are skipped silently and produce no block.
                    for (int i = 0; i < report.items.Count; i++)
                    {
                        var it = report.items[i];
                        if (it == null) continue;
                        sb.AppendLine("" + it.side + " / " + it.name + ":");
                        sb.AppendLine("INTENDED");
                        sb.AppendLine("- marker XYZ: " + FormatXyz(it.markerPoint));
                        sb.AppendLine("- intended outside correct facade: " + (it.outwardPass ? "Yes" : "No"));
                        sb.AppendLine("MARKER");
                        // Prints Yes when any one of the three signals is set, so a marker whose
                        // create flag is false but whose markerId is not InvalidElementId still
                        // reads Yes.
                        sb.AppendLine("- CreateElevationMarker returned valid Id: " + ((it.createReturnedValid || it.markerCreated || it.markerId != ElementId.InvalidElementId) ? "Yes" : "No"));
                        // The numeric id is printed only for a valid ElementId; InvalidElementId
                        // prints "n/a".
                        sb.AppendLine("- marker ElementId: " + (it.markerId != ElementId.InvalidElementId ? GalroLiaElementIdCompat.GetValue(it.markerId).ToString() : "n/a"));
                        sb.AppendLine("- plan bbox centre XYZ: " + (it.hasPlanCentre ? FormatXyz(it.planCentre) : "unavailable"));
                        // The XY error is printed only when hasXyError is set, so a stale default
                        // value never appears as a measurement.
                        sb.AppendLine("- XY error mm: " + (it.hasXyError ? it.xyErrorMm.ToString("0.000") : "unavailable"));
                        sb.AppendLine("VIEW");
                        sb.AppendLine("- CreateElevation returned ViewSection: " + ((it.hasCreateResult || it.elevationViewId != ElementId.InvalidElementId) ? "Yes" : "No"));
                        sb.AppendLine("- View ElementId: " + (it.elevationViewId != ElementId.InvalidElementId ? GalroLiaElementIdCompat.GetValue(it.elevationViewId).ToString() : "n/a"));
                        sb.AppendLine("- View Origin: " + FormatXyz(it.viewOrigin));
                        sb.AppendLine("- target outward: " + FormatXyz(it.outwardTarget));
                        sb.AppendLine("- actual ViewDirection: " + FormatXyz(it.viewDirection));
                        // alignment is the value RunElevationCleanupPass compares against
                        // PhysicalAlignmentMin when it decides which views to clean.
                        sb.AppendLine("- alignment: " + it.alignment.ToString("0.000"));
                        sb.AppendLine("- angular error: " + it.angularError.ToString("0.000"));
                        sb.AppendLine("DEPTH");
                        sb.AppendLine("- min signed building depth=" + it.minDepth.ToString("0.000"));
                        sb.AppendLine("- max signed building depth=" + it.maxDepth.ToString("0.000"));
                        // The required far clip is already stored in mm, while the applied far
                        // clip is stored in feet and converted here with MmPerFoot, so both lines
                        // print in mm.
                        sb.AppendLine("- required far clip mm=" + it.maxDepthRequired.ToString("0.0"));
                        sb.AppendLine("- applied far clip mm=" + (it.appliedFarClipFt * MmPerFoot).ToString("0.0"));
                        sb.AppendLine("GEOMETRY");
                        sb.AppendLine("- Walls=" + (it.hasWalls ? "Yes" : "No"));
                        sb.AppendLine("- Roofs=" + (it.hasRoofs ? "Yes" : "No"));
                        sb.AppendLine("- Floors=" + (it.hasFloors ? "Yes" : "No"));
                        sb.AppendLine("- projected width mm=" + it.projectedWidth.ToString("0.0"));
                        sb.AppendLine("CROP");
                        sb.AppendLine("- complete roof: " + (it.cropIncludesRoof ? "Yes" : "No"));
                        sb.AppendLine("- annotation crop handled=" + (it.cropRegionHandled ? "Yes" : "No"));
                        sb.AppendLine("STATUS");
                        sb.AppendLine("- reused: " + (it.reused ? "Yes" : "No"));
                        sb.AppendLine("- new marker: " + (it.markerCreated ? "Yes" : "No"));
                        sb.AppendLine("- marker index: " + it.markerIndex.ToString());
                        sb.AppendLine("- status: " + it.outcome);
                        sb.AppendLine("- final name: " + it.finalViewName);
                        // Adds the per-view cleanup block; items the cleanup pass skipped print
                        // "(not run)" there.
                        AppendCleanupDiagnostics(sb, it);
                        sb.AppendLine();
                    }
                }

                sb.AppendLine("SUMMARY");
                if (report != null)
                {
                    // The counters below come from the cleanup pass and earlier stages;
                    // cleanupViewsProcessed, cropVerified, principalPreserved and the
                    // ground-region counts only grow when a view's cleanup is committed.
                    sb.AppendLine("- Existing physical views reused: " + report.reused.ToString());
                    sb.AppendLine("- New markers created: " + report.created.ToString());
                    sb.AppendLine("- New elevation views created: " + report.elevationsCreated.ToString());
                    // The "/4" denominators are fixed text and are not derived from items.Count.
                    sb.AppendLine("- Principal geometry verified: " + report.geometryVerified.ToString() + "/4");
                    sb.AppendLine("- Roof crops verified: " + report.roofCropVerified.ToString() + "/4");
                    sb.AppendLine("- Compass roles assigned: " + report.compassVerified.ToString() + "/4");
                    sb.AppendLine("- Elevation geometry modified: " + (report.elevationGeometryModified ? "YES" : "NO"));
                    sb.AppendLine("- Elevations cleaned: " + report.cleanupViewsProcessed.ToString() + "/4");
                    sb.AppendLine("- Ground regions created: " + report.groundRegionsCreated.ToString());
                    sb.AppendLine("- Ground regions updated: " + report.groundRegionsUpdated.ToString());
                    sb.AppendLine("- Crop verified: " + report.cropVerified.ToString() + "/4");
                    sb.AppendLine("- Principal geometry preserved: " + report.principalPreserved.ToString() + "/4");
                    sb.AppendLine("- Failed/skipped: " + report.skipped.ToString());
                }
                sb.AppendLine();
                sb.AppendLine("NOTES");
                // The notes include the rollback, failure and curtain-wall diagnostics messages
                // added by RunElevationCleanupPass.
                if (report != null && report.notes != null)
                    for (int i = 0; i < report.notes.Count; i++)
                        sb.AppendLine("- " + report.notes[i]);

                // File.WriteAllText creates the file or replaces its whole contents.
                System.IO.File.WriteAllText(path, sb.ToString());
                // Storing the path back means a later call with the same report writes to the same
                // file, not to the temp default.
                if (report != null) report.diagnosticsPath = path;
            }
            catch { }
        }


        /// <summary>Appends the per-view architectural cleanup section to the diagnostics log.</summary>
        private static void AppendCleanupDiagnostics(System.Text.StringBuilder sb, Item item)
        {
            // With no builder or no item nothing is written, not even the header.
            if (sb == null || item == null) return;
            var c = item.cleanup;
            // The header label falls back from name to side to "?".
            sb.AppendLine("CLEANUP — " + (item.name ?? item.side ?? "?"));
            // cleanup is null when RunElevationCleanupPass skipped the view, so only "(not run)"
            // is printed. When the cleanup call threw before returning, the caller creates an
            // empty diagnostics object marked Failed, and that prints the full section with
            // default values.
            if (c == null) { sb.AppendLine("- Cleanup status: (not run)"); return; }
            sb.AppendLine("- House horizontal source: " + c.cropHorizontalSource);
            sb.AppendLine("- House left/right local extents: " + c.houseLeftLocal.ToString("0.000") + " / " + c.houseRightLocal.ToString("0.000"));
            sb.AppendLine("- Distant Floors ignored count: " + c.distantFloorsIgnored.ToString());
            sb.AppendLine("- Topography ignored for horizontal crop: " + (c.topographyIgnoredForHorizontal ? "Yes" : "No"));
            sb.AppendLine("- Highest roof Y: " + c.roofTopYLocal.ToString("0.000"));
            sb.AppendLine("- Ground source: " + c.groundSource);
            sb.AppendLine("- Site datum name: " + c.siteDatumName);
            // This is -1 when no site datum level was found; the ground elevation then came from
            // the fallback lookup.
            sb.AppendLine("- Site datum ElementId: " + c.siteDatumElementId.ToString());
            sb.AppendLine("- Site datum elevation mm: " + c.siteDatumElevationMm.ToString("0.0"));
            sb.AppendLine("- Ground region top elevation mm: " + c.groundTopElevationMm.ToString("0.0"));
            // Ground Y is in crop-local coordinates, the vertical axis of the crop box transform,
            // and is not a project elevation.
            sb.AppendLine("- Ground Y: " + c.groundYLocal.ToString("0.000"));
            sb.AppendLine("- Earth pattern name: " + c.earthPatternName);
            sb.AppendLine("- Earth pattern ElementId: " + c.earthPatternId.ToString());
            sb.AppendLine("- Drafting pattern: " + (c.earthPatternIsDrafting ? "Yes" : "No"));
            sb.AppendLine("- Region boundary invisible: " + (c.regionBoundariesInvisible ? "Yes" : "No"));
            sb.AppendLine("- Top line created: " + (c.topLineCreated ? "Yes" : "No"));
            sb.AppendLine("- Top line style resolved: " + (string.IsNullOrEmpty(c.topLineStyleResolved) ? "(n/a)" : c.topLineStyleResolved));
            sb.AppendLine("- Top line crop-edge-to-edge: " + (c.topLineCropEdgeToEdge ? "Yes" : "No"));
            sb.AppendLine("- Top DetailCurve ElementId: " + c.topDetailCurveId.ToString());
            sb.AppendLine("- Top DetailCurve style: " + (string.IsNullOrEmpty(c.topDetailCurveStyle) ? "(n/a)" : c.topDetailCurveStyle));
            sb.AppendLine("- Top DetailCurve Y (crop local): " + c.topDetailCurveYLocal.ToString("0.000"));
            sb.AppendLine("- Top DetailCurve left/right U: " + c.topDetailCurveUMin.ToString("0.000") + " / " + c.topDetailCurveUMax.ToString("0.000"));
            sb.AppendLine("- Created AFTER FilledRegion: " + (c.topLineCreatedAfterRegion ? "Yes" : "No"));
            sb.AppendLine("- Top line exists after cleanup: " + (c.topLineExistsAfterCleanup ? "Yes" : "No"));
            sb.AppendLine("- Final crop:");
            // Margins are rounded to whole millimetres by the "0" format.
            sb.AppendLine("  Left margin mm: " + c.leftCropMarginMm.ToString("0"));
            sb.AppendLine("  Right margin mm: " + c.rightCropMarginMm.ToString("0"));
            sb.AppendLine("  Top margin mm: " + c.topCropMarginMm.ToString("0"));
            sb.AppendLine("  Bottom below ground mm: " + c.belowGroundMarginMm.ToString("0"));
            sb.AppendLine("- Section categories hidden count: " + c.sectionCategoriesHidden.ToString());
            sb.AppendLine("- Other reference symbols hidden count: " + c.otherReferenceHiddenCount.ToString());
            sb.AppendLine("- Casework hidden: " + (c.caseworkHidden ? "Yes" : "No"));
            sb.AppendLine("- Levels visible count: " + c.levelsVisibleCount.ToString());
            sb.AppendLine("- Levels shortened/resized count: " + c.levelsShortenedCount.ToString());
            sb.AppendLine("- Levels converted to ViewSpecific: " + c.levelsConvertedViewSpecific.ToString());
            sb.AppendLine("- Helper Levels hidden count: " + c.helperLevelsHiddenCount.ToString());
            // The level trace lines are indented under the level counts, one per recorded entry.
            if (c.levelVisibilityTrace != null)
                for (int i = 0; i < c.levelVisibilityTrace.Count; i++)
                    sb.AppendLine("  - " + c.levelVisibilityTrace[i]);
            sb.AppendLine("- Grids visible count: " + c.gridsVisibleCount.ToString());
            sb.AppendLine("- Grids shortened count: " + c.gridsShortenedCount.ToString());
            sb.AppendLine("- Grids hidden outside crop count: " + c.gridsHiddenOutsideCrop.ToString());
            sb.AppendLine("OPENING TAGS");
            sb.AppendLine("- Door candidates in view: " + c.doorCandidatesFound.ToString());
            sb.AppendLine("- Door exterior accepted: " + c.doorExteriorAccepted.ToString());
            sb.AppendLine("- Door rejected wrong orientation: " + c.doorRejectedOrientation.ToString());
            sb.AppendLine("- Door rejected interior/occluded: " + c.doorRejectedInteriorOccluded.ToString());
            sb.AppendLine("- Door rejected outside crop: " + c.doorRejectedOutsideCrop.ToString());
            sb.AppendLine("- Door rejected no host: " + c.doorRejectedNoHost.ToString());
            sb.AppendLine("- Door skipped no Type Mark: " + c.doorSkippedNoTypeMark.ToString());
            sb.AppendLine("- Door tags created: " + c.doorTagsCreated.ToString());
            sb.AppendLine("- Door legacy plugin tags replaced: " + c.doorLegacyTagsReplaced.ToString());
            sb.AppendLine("- Window candidates in view: " + c.windowCandidatesFound.ToString());
            sb.AppendLine("- Window exterior accepted: " + c.windowExteriorAccepted.ToString());
            sb.AppendLine("- Window rejected wrong orientation: " + c.windowRejectedOrientation.ToString());
            sb.AppendLine("- Window rejected interior/occluded: " + c.windowRejectedInteriorOccluded.ToString());
            sb.AppendLine("- Window rejected outside crop: " + c.windowRejectedOutsideCrop.ToString());
            sb.AppendLine("- Window rejected no host: " + c.windowRejectedNoHost.ToString());
            sb.AppendLine("- Window skipped no Type Mark: " + c.windowSkippedNoTypeMark.ToString());
            sb.AppendLine("- Window tags created: " + c.windowTagsCreated.ToString());
            sb.AppendLine("- Window legacy plugin tags replaced: " + c.windowLegacyTagsReplaced.ToString());
            // The duplicate and overlap counts cover both door and window tags.
            sb.AppendLine("- Duplicates skipped: " + c.duplicateTagsSkipped.ToString());
            sb.AppendLine("- Overlaps adjusted: " + c.tagOverlapsAdjusted.ToString());
            sb.AppendLine("TAG TYPES");
            sb.AppendLine("- Door tag family/type used: " + c.doorTagTypeUsed);
            sb.AppendLine("- Window tag family/type used: " + c.windowTagTypeUsed);
            sb.AppendLine("- Exact AI families verified: " + (c.exactAiFamiliesVerified ? "Yes" : "No"));
            sb.AppendLine("- Fallback legacy tag used: " + (c.fallbackLegacyTagUsed ? "Yes" : "No"));
            if (!string.IsNullOrEmpty(c.openingTagNotes)) sb.AppendLine("- Notes: " + c.openingTagNotes);
            sb.AppendLine("CURTAIN WALLS");
            sb.AppendLine("- Curtain Walls found: " + c.curtainWallsFound.ToString());
            sb.AppendLine("- Orientation-compatible: " + c.curtainWallsOrientationNormal.ToString());
            sb.AppendLine("- Embedded Curtain Walls found: " + c.curtainWallsEmbedded.ToString());
            sb.AppendLine("- Embedded previously rejected count: " + c.embeddedCurtainWallRejectedCount.ToString());
            sb.AppendLine("- Visible exterior accepted: " + c.curtainWallsVisibleExterior.ToString());
            sb.AppendLine("- Hidden/interior rejected: " + c.curtainWallsHiddenInterior.ToString());
            sb.AppendLine("  - Hidden by Basic Wall: " + c.curtainHiddenByBasicWall.ToString());
            sb.AppendLine("  - Hidden by Curtain assembly: " + c.curtainHiddenByCurtainAssembly.ToString());
            sb.AppendLine("  - Opposite/rear/interior: " + c.curtainOppositeRearInterior.ToString());
            sb.AppendLine("- Skipped no CW code: " + c.curtainWallsSkippedNoCode.ToString());
            // This line prints the same counter as "Visible exterior accepted", so the two values
            // always match.
            sb.AppendLine("- Elevation visible instances: " + c.curtainWallsVisibleExterior.ToString());
            sb.AppendLine("- Elevation instance labels created: " + c.curtainWallsLabelsCreated.ToString());
            sb.AppendLine("- CW labels reused: " + c.curtainWallLabelsReused.ToString());
            sb.AppendLine("- Stale CW labels removed: " + c.curtainWallLabelsRemoved.ToString());
            if (!string.IsNullOrEmpty(c.curtainWallCodeDiagnostics))
                sb.AppendLine("- Code resolver note: " + c.curtainWallCodeDiagnostics);
            if (c.curtainWallCodeRanges != null && c.curtainWallCodeRanges.Count > 0)
            {
                sb.AppendLine("CODE → ELEMENTID GROUPING");
                // Codes are sorted with an ordinal, case-insensitive comparer so the grouping
                // prints in a stable order; an empty or null code prints as "(blank)".
                foreach (var kv in c.curtainWallCodeRanges.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
                {
                    string label = string.IsNullOrEmpty(kv.Key) ? "(blank)" : kv.Key;
                    // The ids for a code are joined with commas; for example a key "CW1" holding
                    // 101 and 205 prints "CW1 → 101, 205".
                    sb.AppendLine(label + " → " + string.Join(", ", kv.Value.Select(i => i.ToString()).ToArray()));
                }
            }
            if (c.curtainWallCandidates != null && c.curtainWallCandidates.Count > 0)
            {
                sb.AppendLine("CURTAIN WALL CANDIDATES");
                for (int i = 0; i < c.curtainWallCandidates.Count; i++)
                    sb.AppendLine("  - " + c.curtainWallCandidates[i]);
            }
            // The typography values are printed as stored, without formatting or unit conversion.
            sb.AppendLine("CW TYPOGRAPHY");
            sb.AppendLine("REFERENCE TAG");
            sb.AppendLine("- reference family: " + c.curtainWallReferenceTagFamily);
            sb.AppendLine("- source RFA: " + c.curtainWallReferenceTagRfa);
            sb.AppendLine("- actual TextElement ElementId: " + c.curtainWallReferenceTextElementId.ToString());
            sb.AppendLine("- referenced ElementType Id: " + c.curtainWallReferenceTextTypeId.ToString());
            sb.AppendLine("- referenced ElementType name: " + c.curtainWallReferenceTextTypeName);
            sb.AppendLine("- verified font: " + c.curtainWallTextFontVerified);
            sb.AppendLine("- raw TEXT_SIZE feet: " + c.curtainWallTextSizeFt);
            sb.AppendLine("- verified text size: " + c.curtainWallTextSizeVerified);
            sb.AppendLine("- verified bold: " + c.curtainWallTextBoldVerified);
            sb.AppendLine("- verified italic: " + c.curtainWallTextItalicVerified);
            sb.AppendLine("- values unavailable: " + c.curtainWallTextUnavailableValues);
            sb.AppendLine("- used fallback: " + (c.curtainWallUsedFallbackFont ? "Yes" : "No"));
            sb.AppendLine("- Exact tag-family font unavailable through API: " + (c.curtainWallExactTagFontUnavailable ? "Yes" : "No"));
            sb.AppendLine("CW TEXT TYPE");
            sb.AppendLine("- TextNoteType: " + c.curtainWallTextTypeName);
            sb.AppendLine("- font: " + c.curtainWallTextTypeFont);
            sb.AppendLine("- text size: " + c.curtainWallTextTypeSize);
            sb.AppendLine("- bold: " + c.curtainWallTextTypeBold);
            sb.AppendLine("- italic: " + c.curtainWallTextTypeItalic);
            sb.AppendLine("- Typography matched: " + c.curtainWallTypographyMatch);
            // The closing lines record the ground-region, annotation-crop and
            // geometry-preservation results; principalGeometryPreserved is set by the cleanup pass
            // after it regenerates and recounts.
            sb.AppendLine("- Existing real topography: " + (c.realTopographyExists ? "Yes" : "No"));
            sb.AppendLine("- AI ground region created: " + (c.groundRegionCreated ? "Yes" : "No"));
            sb.AppendLine("- AI ground region updated: " + (c.groundRegionUpdated ? "Yes" : "No"));
            sb.AppendLine("- Annotation crop handled: " + (c.annotationCropHandled ? "Yes" : "No"));
            sb.AppendLine("- Annotation crop controlled by template: " + (c.annotationCropTemplateManaged ? "Yes" : "No"));
            sb.AppendLine("- Principal geometry after cleanup: " + (c.principalGeometryPreserved ? "Yes" : "No"));
            // The outcome is "Cleaned", one of the early "Failed…" codes, "RolledBackNoGeometry"
            // or "Failed".
            sb.AppendLine("- Cleanup status: " + c.outcome);
        }

        /// <summary>Minimal building-element cleanup for AI elevation fidelity.</summary>
        private static void RunElevationCleanupPass(
            Document doc,
            ElevationAICommand.BuildingPhysics phys,
            ElevationAICommand.BuildingEnvelope envelope,
            Report report)
        {
            // Each aligned, geometry-verified plugin elevation is cleaned inside
            // its own SubTransaction; the view is rolled back when principal
            // geometry is no longer found after the cleanup.
            if (doc == null || report == null || report.items == null) return;
            // Reset at the start of the pass, before any view is processed.
            report.elevationGeometryModified = false;

            for (int i = 0; i < report.items.Count; i++)
            {
                var it = report.items[i];
                // Items whose elevation view was never created are skipped.
                if (it == null || it.elevationViewId == ElementId.InvalidElementId) continue;
                // Views whose alignment is below PhysicalAlignmentMin or whose principal geometry
                // was not verified are left untouched, and their cleanup stays null.
                if (it.alignment < PhysicalAlignmentMin || !it.geometryVerified) continue;
                var view = doc.GetElement(it.elevationViewId) as ViewSection;
                // Templates, and views that IsPluginAiElevation does not accept, are never
                // modified.
                if (view == null || view.IsTemplate) continue;
                if (!IsPluginAiElevation(view)) continue;

                // A Revit SubTransaction can only start inside an open Transaction on the same
                // document, so the caller must have one running.
                using (var sub = new SubTransaction(doc))
                {
                    sub.Start();
                    try
                    {
                        // The diagnostics are attached to the item before verification, so a
                        // rolled-back view still reports what the cleanup attempted.
                        ElevationAICommand.CleanupDiagnostics cleanupResult =
                            ElevationAICommand.CleanupArchitecturalElevation(
                                doc, view, phys, envelope, it, report);
                        it.cleanup = cleanupResult;

                        // Regenerating lets the recount see the new crop and visibility state; a
                        // regeneration failure is ignored and the recount runs anyway.
                        try { doc.Regenerate(); } catch { }
                        // The result is read from it.geometryVerified right after this recount, so
                        // the decision to keep or undo the cleanup rests on the view's state after
                        // cleanup.
                        CountPrincipalCategories(doc, view, it);
                        cleanupResult.principalGeometryPreserved = it.geometryVerified;

                        if (!cleanupResult.principalGeometryPreserved)
                        {
                            // Rolling back undoes every document change made for this view, such
                            // as crop, hidden categories, tags and ground region. Item fields
                            // written by the cleanup are plain object fields and keep their
                            // values.
                            sub.RollBack();
                            cleanupResult.outcome = "RolledBackNoGeometry";
                            cleanupResult.principalGeometryPreserved = false;
                            report.notes.Add((it.name ?? it.side) + ": cleanup rolled back (geometry lost).");
                        }
                        else
                        {
                            sub.Commit();
                            // Counters move only for committed views; principalGeometryPreserved
                            // is always true on this branch, so principalPreserved counts
                            // committed views.
                            report.cleanupViewsProcessed++;
                            if (cleanupResult.cropApplied) report.cropVerified++;
                            if (cleanupResult.principalGeometryPreserved) report.principalPreserved++;
                            if (cleanupResult.groundRegionCreated) report.groundRegionsCreated++;
                            if (cleanupResult.groundRegionUpdated) report.groundRegionsUpdated++;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception undoes the whole view. If the cleanup call itself threw,
                        // no diagnostics were assigned, so a fresh object is created just to carry
                        // the "Failed" outcome.
                        sub.RollBack();
                        if (it.cleanup == null) it.cleanup = new ElevationAICommand.CleanupDiagnostics();
                        it.cleanup.outcome = "Failed";
                        // The message goes to the report notes and the loop moves on to the next
                        // view.
                        report.notes.Add((it.name ?? it.side) + " cleanup: " + ex.Message);
                    }
                }
            }

            // Curtain-wall deep diagnostics over every generated elevation view.
            try
            {
                // Every item with a readable, non-template view is included, whatever its
                // alignment, verification or cleanup outcome.
                var diagViews = new List<ViewSection>();
                for (int i = 0; i < report.items.Count; i++)
                {
                    var it = report.items[i];
                    if (it == null || it.elevationViewId == ElementId.InvalidElementId) continue;
                    var v = doc.GetElement(it.elevationViewId) as ViewSection;
                    if (v != null && !v.IsTemplate) diagViews.Add(v);
                }
                // Runs only after all per-view sub-transactions have finished, so it sees
                // committed cleanups and rolled-back views in their original state; a failure here
                // becomes a note, not an exception.
                CurtainWallDeepDiagnosticsCommand.WriteFromElevationAi(doc, diagViews);
            }
            catch (Exception ex)
            {
                report.notes.Add("CW deep diagnostics: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns a diagnostics object whose outcome is an early "Failed…" code when crop or house
        /// extents cannot be set, and "Cleaned" once every pass has run. The order matters: crop
        /// first, then clutter hiding, grids, levels, ground, tags and curtain walls, then
        /// visibility restores and verification.
        /// </summary>
        private static CleanupDiagnostics CleanupArchitecturalElevation(
            Autodesk.Revit.DB.Document doc,
            Autodesk.Revit.DB.ViewSection view,
            ElevationAICommand.BuildingPhysics phys,
            ElevationAICommand.BuildingEnvelope envelope,
            ElevationAICommand.ElevationItem item,
            Report report)
        {
            var c = new CleanupDiagnostics();
            c.outcome = "Started";

            // ---- Site context (topography-aware ground) ----
            var buildingCenter = phys != null ? phys.centerPt : view.Origin;
            // A preferred site datum level is tried first; if none is found, the ground height
            // comes from GetGroundElevationFeet at the building centre, which also rewrites sdSrc,
            // so the recorded source matches whichever path produced groundFt.
            Autodesk.Revit.DB.Level siteDatum;
            RevitAIPlugin.Shared.SiteGroundHelper.GroundElevationSource sdSrc;
            RevitAIPlugin.Shared.SiteGroundHelper
                .TryFindPreferredSiteDatumLevel(doc, out siteDatum, out sdSrc);
            double groundFt = siteDatum != null
                ? siteDatum.Elevation
                : RevitAIPlugin.Shared.SiteGroundHelper.GetGroundElevationFeet(
                    doc, buildingCenter, out sdSrc);
            // FormatGroundSource turns the source enum into the label shown in the log.
            c.groundSource = FormatGroundSource(sdSrc);
            c.siteDatumName = siteDatum != null ? (siteDatum.Name ?? "") : "(none)";
            c.siteDatumElementId = siteDatum != null
                ? GalroLiaElementIdCompat.GetValue(siteDatum.Id) : -1;
            // This stores groundFt in mm even when it came from the fallback lookup rather than a
            // datum level.
            c.siteDatumElevationMm = groundFt * MmPerFoot;
            c.realTopographyExists =
                RevitAIPlugin.Shared.SiteGroundHelper.HasProjectTopography(doc);
            // Set unconditionally, because the horizontal extents below come only from the house
            // shell corners.
            c.topographyIgnoredForHorizontal = true;

            // ---- Crop box dims (view-local) ----
            Autodesk.Revit.DB.BoundingBoxXYZ cropBox = null;
            // A missing crop or crop transform ends the cleanup before any view setting is
            // changed.
            try { cropBox = view.CropBox; } catch { }
            if (cropBox == null || cropBox.Transform == null)
            {
                c.outcome = "FailedNoCrop";
                return c;
            }
            // The inverse crop transform maps world points into crop-local coordinates; the code
            // treats local X as horizontal across the view and local Y as vertical.
            Autodesk.Revit.DB.Transform W2L = cropBox.Transform.Inverse;

            // ---- PRIMARY horizontal source: Walls + Roofs ----
            // The house shell, not the whole site/model envelope: Floors away
            // from the house are only counted as ignored.
            int distantFloorsIgnored;
            // Only walls, roofs and elements attached near the house feed these corners; distant
            // floors are just counted for the log.
            var shellCorners = CollectHouseShellWorldCorners(
                doc, phys, envelope, out distantFloorsIgnored);
            c.distantFloorsIgnored = distantFloorsIgnored;
            c.cropHorizontalSource = "Walls/Roofs";
            // Two roof sets are kept: house roofs with the envelope roof corners as fallback, and
            // roof corners straight from CollectHouseCategoryWorldCorners with no fallback.
            var roofCornersHouse = CollectHouseRoofWorldCorners(doc, phys, envelope);
            var roofCornersRaw = CollectHouseCategoryWorldCorners(
                doc, phys, BuiltInCategory.OST_Roofs);

            double houseLeft, houseRight, houseBottom, houseTop;
            // Left and right come from local X, bottom and top from local Y. If projection fails,
            // the cleanup stops before the crop is touched.
            if (!TryProjectLocalExtents(W2L, shellCorners,
                out houseLeft, out houseRight, out houseBottom, out houseTop))
            {
                c.outcome = "FailedNoHouseExtents";
                return c;
            }
            c.houseLeftLocal = houseLeft;
            c.houseRightLocal = houseRight;

            double roofTopFinite, roofTopRaw, roofBottomRaw;
            // Only the top is needed from the house roofs, while the other roof set also supplies
            // a bottom for the below-ground check.
            bool hasRoofCorners = TryProjectLocalExtents(W2L, roofCornersHouse,
                out _, out _, out _, out roofTopFinite);
            bool hasRoofCornersRaw = TryProjectLocalExtents(W2L, roofCornersRaw,
                out _, out _, out roofBottomRaw, out roofTopRaw);

            // Vertical crop stays roof-driven: house roofs preferred, raw roof
            // fallback, whole-shell top last.
            double verticalTopFinite = hasRoofCorners
                ? roofTopFinite
                : (hasRoofCornersRaw ? roofTopRaw : houseTop);
            // House roofs win even when the other roof set reaches higher; the shell top is used
            // only when neither roof set projects.
            c.roofTopYLocal = verticalTopFinite;

            // ---- Fresh ground Y on the crop's own transform ----
            Autodesk.Revit.DB.XYZ houseCenter = new Autodesk.Revit.DB.XYZ(
                buildingCenter != null ? buildingCenter.X : 0.0,
                buildingCenter != null ? buildingCenter.Y : 0.0,
                groundFt);
            // The building centre's plan position is dropped to groundFt and projected, and only
            // its local Y is kept. For example, with a crop origin at world Z 10 ft and local Y
            // pointing up, a ground at 0 ft gives local Y −10.
            double groundFinite = W2L.OfPoint(houseCenter).Y;
            c.groundYLocal = groundFinite;

            // ---- Crop offsets: 2 m each side / 2 m above roof / 1 m below ground ----
            const double SideFt = 2.0 / 0.3048;
            const double RoofClearFt = 2.0 / 0.3048;
            const double BelowGroundFt = 1.0 / 0.3048;
            const double RoofBelowClearFt = 0.3 / 0.3048;

            // Example: house extents −20 to 20 ft, roof top 25 and ground −10 give a crop of X
            // −26.562 to 26.562 and Y −13.281 to 31.562.
            double leftCrop = houseLeft - SideFt;
            double rightCrop = houseRight + SideFt;
            double topCrop = verticalTopFinite + RoofClearFt;
            double bottomCrop = groundFinite - BelowGroundFt;

            // Roof geometry reaching below the ground keeps 300 mm clearance.
            if (hasRoofCornersRaw && roofBottomRaw < bottomCrop)
            {
                // Example: a roof bottom at −15, below −13.281, moves the crop bottom to −15.984,
                // keeping 300 mm under the lowest roof geometry.
                double roofClearBottom = roofBottomRaw - RoofBelowClearFt;
                if (roofClearBottom < bottomCrop) bottomCrop = roofClearBottom;
            }

            // If AssignCropXy fails, the view's crop and other settings are still untouched at
            // this point, and the caller commits with no changes made.
            if (!AssignCropXy(view, cropBox, leftCrop, rightCrop, bottomCrop, topCrop, report))
            {
                c.outcome = "FailedCropAssign";
                return c;
            }

            // Clip the geometry to the crop. Without this the view keeps
            // rendering geometry beyond the crop rectangle even after the
            // crop is reassigned, so the cleanup would be cosmetic only.
            try { view.CropBoxActive = true; view.CropBoxVisible = false; } catch { }

            // ---- Annotation crop (NEVER Crop Region Visible) ----
            ApplyCleanupAnnotationCrop(view, item, c, report);

            // ---- Hide reference clutter ----
            // Section categories first, then the rest of the symbol-style clutter.
            c.sectionCategoriesHidden = HideElevationClutterCategories(doc, view, report, true);
            // The second call passes false to hide the remaining reference categories; the two
            // counts are stored separately.
            c.otherReferenceHiddenCount = HideElevationClutterCategories(doc, view, report, false);

            // ---- Grids → shortened reference segments ----
            CleanupGridsInElevation(doc, view,
                cropBox.Transform, leftCrop, rightCrop, bottomCrop, topCrop,
                groundFinite, verticalTopFinite, c);

            // Re-read the crop that was actually assigned; the ground, opening
            // and curtain-wall passes all use it. Fall back to the original
            // crop box when it cannot be read.
            Autodesk.Revit.DB.BoundingBoxXYZ confirmedCrop = null;
            // The fallback is the crop box object read before the new crop was assigned.
            try { confirmedCrop = view.CropBox; } catch { }
            if (confirmedCrop == null) confirmedCrop = cropBox;

            // ---- Levels / ground before opening tags ----
            CleanupLevelsInElevation(doc, view, leftCrop, rightCrop, c);
            // Site ground: topography-aware elevation read through the crop
            // transform.
            EnsureElevationGroundGraphic(doc, view, groundFt, confirmedCrop, c);

            // ---- Exterior door/window tags ----
            TagOpeningsInElevation(doc, view, confirmedCrop, c);
            // Runs after TagOpeningsInElevation on the same view and writes into the same
            // diagnostics object c.
            ApplyElevationDoorTagging(doc, view, c);

            // ---- Curtain walls ----
            LabelExteriorCurtainWalls(doc, view, confirmedCrop, c);

            // ---- Roof-related, casework, generic model and specialty equipment visible ----
            EnsureRoofRelatedCategoriesVisible(doc, view, report);
            // Only the specialty-equipment call is guarded; an exception from the casework or
            // generic-model call reaches the caller's catch and rolls the whole view back.
            UnhideCategoryIfPossible(doc, view, BuiltInCategory.OST_Casework, report);
            UnhideCategoryIfPossible(doc, view, BuiltInCategory.OST_GenericModel, report);
            try { UnhideCategoryIfPossible(doc, view, BuiltInCategory.OST_SpecialityEquipment, report); } catch { }

            // ---- Casework is not hidden ----
            c.caseworkHidden = false;

            // ---- Verify crop got applied ----
            Autodesk.Revit.DB.BoundingBoxXYZ actualCrop = null;
            try { actualCrop = view.CropBox; } catch { }
            // Only the left and right edges are checked, each within 50 mm of the intended value.
            // For example, a target of −26.562 ft read back as −26.5 ft differs by 0.062 ft,
            // roughly 19 mm, so the crop counts as applied.
            c.cropApplied = actualCrop != null
                && actualCrop.Min != null && actualCrop.Max != null
                && Math.Abs((actualCrop.Min.X - (houseLeft - SideFt)) * MmPerFoot) < 50.0
                && Math.Abs((actualCrop.Max.X - (houseRight + SideFt)) * MmPerFoot) < 50.0;

            if (item != null)
            {
                // The 1e-6 ft tolerance absorbs rounding when the crop top is compared with the
                // roof top it was built from.
                item.cropIncludesRoof = actualCrop != null
                    && actualCrop.Max != null
                    && (actualCrop.Max.Y + 1e-6) >= verticalTopFinite;
                item.cropTopLocal = topCrop;
                item.cropBottomLocal = bottomCrop;
                // Width is taken from the shell extents, not from the crop; 40 ft of house gives
                // about 12192 mm.
                item.projectedWidth = (houseRight - houseLeft) * MmPerFoot;
                item.cropRegionHandled = c.annotationCropHandled;
            }

            // "Cleaned" means every pass returned without throwing; whether each pass succeeded is
            // recorded in the other diagnostics fields.
            c.outcome = "Cleaned";
            return c;
        }

        /// <summary>
        /// Each known source maps to a short log label; any other enum value prints "ZeroFallback".
        /// </summary>
        private static string FormatGroundSource(RevitAIPlugin.Shared.SiteGroundHelper.GroundElevationSource src)
        {
            switch (src)
            {
                case RevitAIPlugin.Shared.SiteGroundHelper.GroundElevationSource.Topography:
                    return "Topography";
                case RevitAIPlugin.Shared.SiteGroundHelper.GroundElevationSource.Site:
                    return "Site";
                case RevitAIPlugin.Shared.SiteGroundHelper.GroundElevationSource.Ngl:
                    return "NGL";
                case RevitAIPlugin.Shared.SiteGroundHelper.GroundElevationSource.Level0:
                    return "Level0";
                case RevitAIPlugin.Shared.SiteGroundHelper.GroundElevationSource.ClosestZero:
                    return "ClosestZero";
                default:
                    return "ZeroFallback";
            }
        }

        /// <summary>
        /// World corners of the house shell (walls, roofs and attached elements
        /// near the house). Floors away from the house are only counted.
        /// </summary>
        private static List<XYZ> CollectHouseShellWorldCorners(
            Document doc,
            ElevationAICommand.BuildingPhysics phys,
            ElevationAICommand.BuildingEnvelope envelope,
            out int distantFloorsIgnored)
        {
            // Both outputs start empty, so an early exception inside the floor scan leaves a count
            // of whatever was tallied before it.
            distantFloorsIgnored = 0;
            var corners = new List<XYZ>();

            // Walls and roofs go in first, then the attached categories, all into one list;
            // AppendCategoryCornersNearHouse decides which elements are near enough.
            var shellCategories = new[] { BuiltInCategory.OST_Walls, BuiltInCategory.OST_Roofs };
            for (int i = 0; i < shellCategories.Length; i++)
                AppendCategoryCornersNearHouse(doc, phys, shellCategories[i], corners);

            var attachedCategories = new[]
            {
                BuiltInCategory.OST_CurtainWallPanels,
                BuiltInCategory.OST_CurtainWallMullions,
                BuiltInCategory.OST_StructuralColumns,
                BuiltInCategory.OST_Columns,
                BuiltInCategory.OST_Doors,
                BuiltInCategory.OST_Windows
            };
            for (int i = 0; i < attachedCategories.Length; i++)
                AppendCategoryCornersNearHouse(doc, phys, attachedCategories[i], corners);

            if (doc != null)
            {
                try
                {
                    // Floors never add corners here; they are only tested against the house
                    // footprint.
                    var floors = new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_Floors)
                        .WhereElementIsNotElementType()
                        .ToElements();
                    // A 1 m margin, about 3.281 ft, widens the footprint for the overlap test.
                    const double FloorMarginFt = 1.0 / 0.3048;
                    for (int i = 0; i < floors.Count; i++)
                    {
                        var floor = floors[i];
                        if (floor == null) continue;
                        BoundingBoxXYZ bb = null;
                        try { bb = floor.get_BoundingBox(null); } catch { }
                        // A floor is counted only when its bounding box is usable and does not
                        // overlap the house plan box with that margin; floors with no usable box
                        // are not counted.
                        if (bb != null && IsUsableBoundingBox(bb)
                            && !PlanBoundingBoxOverlapsOriented(bb, phys, FloorMarginFt))
                            distantFloorsIgnored++;
                    }
                }
                catch { }
            }

            // The envelope's corners are used only when no category produced a single corner.
            if (corners.Count == 0 && envelope != null && envelope.worldCorners != null)
            {
                for (int i = 0; i < envelope.worldCorners.Count; i++)
                    corners.Add(envelope.worldCorners[i]);
            }
            return corners;
        }

        /// <summary>World corners of the house roofs, falling back to the envelope's roof corners.</summary>
        private static List<XYZ> CollectHouseRoofWorldCorners(
            Document doc,
            ElevationAICommand.BuildingPhysics phys,
            ElevationAICommand.BuildingEnvelope envelope)
        {
            // Envelope roof corners fill in only when no roof element near the house supplied
            // corners.
            var corners = CollectHouseCategoryWorldCorners(doc, phys, BuiltInCategory.OST_Roofs);
            if (corners.Count == 0 && envelope != null && envelope.roofWorldCorners != null)
            {
                for (int i = 0; i < envelope.roofWorldCorners.Count; i++)
                    corners.Add(envelope.roofWorldCorners[i]);
            }
            return corners;
        }
    }
}
