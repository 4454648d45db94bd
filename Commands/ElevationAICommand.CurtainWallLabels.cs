using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI.Selection;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RevitAIPlugin.Shared;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using ProcessResult = RevitAIPlugin.Commands.ElevationAICommand.CleanupDiagnostics;

namespace RevitAIPlugin.Commands
{
    public partial class ElevationAICommand : IExternalCommand
    {
        /// <summary>
        /// Returns the walls seen in the view whose horizontal direction runs nearly parallel to
        /// the view's right direction. It returns an empty list when the document or view is null.
        /// Collector or wall errors are swallowed, so any walls already added before a failure are
        /// still returned.
        /// </summary>
        internal static List<Wall> CollectFacadeFacingWalls(Document doc, View view)
        {
            var facadeWalls = new List<Wall>();
            if (doc == null || view == null) return facadeWalls;

            XYZ viewRight;
            {
                var vr = view.RightDirection;
                // Normalizing makes the dot product below a cosine. For example, a wall running
                // along (1,0,0) seen with right direction (0.6,0.8,0) scores 0.6 and must reach
                // FacadeParallelDotMin to count.
                viewRight = new XYZ(vr.X, vr.Y, vr.Z).Normalize();
            }

            try
            {
                var walls = new FilteredElementCollector(doc, view.Id)
                    .OfClass(typeof(Wall))
                    .WhereElementIsNotElementType()
                    .ToElements();

                for (int i = 0; i < walls.Count; i++)
                {
                    var wall = walls[i] as Wall;
                    if (wall == null) continue;
                    XYZ direction = GetWallHorizontalDirection(wall);
                    if (direction == null) continue;
                    // The absolute value accepts walls drawn in either direction along the facade,
                    // because a reversed wall gives the same magnitude with a negative sign.
                    if (Math.Abs(direction.DotProduct(viewRight)) < FacadeParallelDotMin) continue;
                    facadeWalls.Add(wall);
                }
            }
            catch
            {
            }

            return facadeWalls;
        }

        /// <summary>
        /// Projects the opening's box and each other facade wall's box onto two view axes: across
        /// the view and depth into it. It returns true as soon as one wall overlaps the opening
        /// enough across the view and lies nearer the viewer by more than a fixed margin. The host
        /// wall is never treated as an occluder, and null inputs give false.
        /// </summary>
        private static bool IsOccludedByNearerFacadeWall(
            View view,
            FamilyInstance fi,
            Wall host,
            BoundingBoxXYZ openingBb,
            List<Wall> facadeWalls)
        {
            if (view == null || openingBb == null || facadeWalls == null)
                return false;

            XYZ origin = view.Origin;
            XYZ right;
            {
                var vr = view.RightDirection;
                right = new XYZ(vr.X, vr.Y, vr.Z).Normalize();
            }
            XYZ inward;
            {
                var vn = view.ViewDirection;
                // ViewDirection is negated so depth grows away from the viewer. That lets a
                // smaller near depth below mean "closer to the viewer".
                inward = new XYZ(vn.X, vn.Y, vn.Z).Negate().Normalize();
            }

            double openingMinU, openingMaxU, openingNearDepth;
            GetBbUAndNearDepth(openingBb, origin, right, inward,
                out openingMinU, out openingMaxU, out openingNearDepth);

            // This fixed depth margin is about 0.656 model units. It keeps a wall lying at almost
            // the same depth as the opening from counting as in front of it.
            const double minDepthMargin = 2.0 / 3.048;
            ElementId hostId = host != null ? host.Id : ElementId.InvalidElementId;

            for (int i = 0; i < facadeWalls.Count; i++)
            {
                Wall wall = facadeWalls[i];
                if (wall == null || wall.Id == hostId)
                    continue;

                BoundingBoxXYZ wallBb = null;
                // The view-specific box is tried first. If it is missing or throws, the model box
                // is used, and a wall with neither is skipped.
                try { wallBb = wall.get_BoundingBox(view); } catch { }
                if (wallBb == null)
                {
                    try { wallBb = wall.get_BoundingBox(null); } catch { }
                }

                if (wallBb == null)
                    continue;

                double wallMinU, wallMaxU, wallNearDepth;
                GetBbUAndNearDepth(wallBb, origin, right, inward,
                    out wallMinU, out wallMaxU, out wallNearDepth);

                // Overlap is the shared width of the two spans across the view, and it goes
                // negative when they are disjoint.
                double overlap = Math.Min(openingMaxU, wallMaxU) - Math.Max(openingMinU, wallMinU);
                double openingWidth = openingMaxU - openingMinU;
                // The wall must cover at least a quarter of the opening width, with a floor of
                // 0.1. For example, an opening 4 wide needs 1.0 of overlap, while an opening 0.2
                // wide still needs 0.1.
                if (overlap < Math.Max(0.1, openingWidth * 0.25))
                {
                    continue;
                }

                // For example, with the opening's near depth at 10, a wall whose near face is at 9
                // is below 10 − 0.656 = 9.344, so it counts as occluding. A wall at 9.5 does not.
                if (wallNearDepth < openingNearDepth - minDepthMargin)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Transforms all eight corners of the box into model space and measures each against the
        /// view origin. minU and maxU are the extremes along right, and nearDepth is the smallest
        /// distance along inward. The starting extremes ensure the first corner always replaces
        /// them.
        /// </summary>
        private static void GetBbUAndNearDepth(
            BoundingBoxXYZ bb,
            XYZ origin,
            XYZ right,
            XYZ inward,
            out double minU,
            out double maxU,
            out double nearDepth)
        {
            minU = double.MaxValue;
            maxU = double.MinValue;
            nearDepth = double.MaxValue;
            // A box without a transform is already in model coordinates, so identity is used.
            Transform t = bb.Transform ?? Transform.Identity;
            XYZ[] corners = new XYZ[]
            {
                bb.Min,
                new XYZ(bb.Max.X, bb.Min.Y, bb.Min.Z),
                new XYZ(bb.Min.X, bb.Max.Y, bb.Min.Z),
                new XYZ(bb.Min.X, bb.Min.Y, bb.Max.Z),
                new XYZ(bb.Max.X, bb.Max.Y, bb.Min.Z),
                new XYZ(bb.Max.X, bb.Min.Y, bb.Max.Z),
                new XYZ(bb.Min.X, bb.Max.Y, bb.Max.Z),
                bb.Max
            };

            for (int i = 0; i < corners.Length; i++)
            {
                XYZ p = t.OfPoint(corners[i]);
                double u = (p - origin).DotProduct(right);
                double d = (p - origin).DotProduct(inward);
                if (u < minU) minU = u;
                if (u > maxU) maxU = u;
                if (d < nearDepth) nearDepth = d;
            }
        }

        /// <summary>
        /// Reads the type mark from the instance's family type. It returns null when there is no
        /// type, the parameter is absent, or reading it throws.
        /// </summary>
        private static string GetTypeMark(FamilyInstance fi)
        {
            if (fi == null || fi.Symbol == null) return null;
            try
            {
                Parameter p = fi.Symbol.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_MARK);
                if (p == null) return null;
                return p.AsString();
            }
            catch { return null; }
        }

        /// <summary>
        /// Builds a map from the numeric id of each door or window instance to a tag placed on it
        /// in this view. If one element carries several tags, the last one collected overwrites the
        /// earlier ones. Any failure returns whatever had been mapped so far.
        /// </summary>
        private static Dictionary<long, IndependentTag> CollectOpeningTagsByHost(Document doc, View view)
        {
            var map = new Dictionary<long, IndependentTag>();
            if (doc == null || view == null) return map;

            try
            {
                var tags = new FilteredElementCollector(doc, view.Id)
                    .OfClass(typeof(IndependentTag))
                    .WhereElementIsNotElementType()
                    .ToElements();

                for (int i = 0; i < tags.Count; i++)
                {
                    var tag = tags[i] as IndependentTag;
                    if (tag == null) continue;

                    Element taggedElement = null;
                    // A tag whose tagged element cannot be resolved, or resolves to something
                    // other than a family instance, is skipped rather than failing the whole scan.
                    try { taggedElement = GalroLiaIndependentTagCompat.GetTaggedLocalElement(doc, tag); } catch { }
                    if (taggedElement == null || !(taggedElement is FamilyInstance)) continue;

                    var cat = taggedElement.Category;
                    if (cat == null) continue;
                    long catId = GalroLiaElementIdCompat.GetValue(cat.Id);
                    // Category ids are compared as long values against the door and window
                    // built-in categories. Any other tagged category is ignored.
                    if (catId != (long)BuiltInCategory.OST_Doors &&
                        catId != (long)BuiltInCategory.OST_Windows)
                        continue;

                    map[GalroLiaElementIdCompat.GetValue(taggedElement.Id)] = tag;
                }
            }
            catch { }

            return map;
        }

        /// <summary>
        /// Treats a tag as the expected tag when its type is exactly the given type, or when its
        /// family has the same name, ignoring case. Any exception, such as a missing family on the
        /// expected type, yields false.
        /// </summary>
        private static bool IsExactAiOpeningTag(IndependentTag tag, FamilySymbol exactType)
        {
            if (tag == null || exactType == null) return false;
            try
            {
                ElementId tagTypeId = tag.GetTypeId();
                if (tagTypeId == exactType.Id)
                    return true;

                var tagType = tag.Document.GetElement(tagTypeId) as FamilySymbol;
                if (tagType != null &&
                    tagType.Family != null &&
                    string.Equals(tagType.Family.Name, exactType.Family.Name, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Ownership is decided by the tag's comment matching either the current or the legacy
        /// marker. A tag from one of the listed door or window tag families still needs that same
        /// comment match, and all other tags give false.
        /// </summary>
        private static bool IsPluginOwnedOpeningTag(IndependentTag tag)
        {
            if (tag == null)
                return false;

            string comment = SiteGroundHelper.GetElementComment(tag);
            if (GalroLiaNamedIdentities.NameEqualsAny(
                    comment,
                    AiElevationOpeningTagComment,
                    AiElevationOpeningTagCommentLegacy))
                return true;

            try
            {
                var symbol = tag.Document.GetElement(tag.GetTypeId()) as FamilySymbol;
                if (symbol != null && symbol.Family != null)
                {
                    string familyName = symbol.Family.Name ?? "";
                    // These substrings are matched anywhere in the family name, ignoring case.
                    if (familyName.IndexOf("M_Door", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        familyName.IndexOf("M_Window", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        familyName.IndexOf("Door Tag", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        familyName.IndexOf("Window Tag", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return GalroLiaNamedIdentities.NameEqualsAny(
                            comment,
                            AiElevationOpeningTagComment,
                            AiElevationOpeningTagCommentLegacy);
                    }
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Returns null when the element has no box in the view or the box lacks corners, so
        /// callers must handle a missing point.
        /// </summary>
        private static XYZ GetOpeningTopCentre(View view, Element e)
        {
            BoundingBoxXYZ bb = null;
            try { bb = e.get_BoundingBox(view); } catch { }
            if (bb == null || bb.Min == null || bb.Max == null)
                return null;

            // A box without a transform is treated as already in model coordinates.
            Transform t = bb.Transform;
            if (t == null) t = Transform.Identity;

            // The label point is the centre of the box in local X and Y, but at its maximum local
            // Z. It is then moved into model coordinates by the box transform.
            var local = new XYZ(
                (bb.Min.X + bb.Max.X) * 0.5,
                (bb.Min.Y + bb.Max.Y) * 0.5,
                bb.Max.Z);
            return t.OfPoint(local);
        }

        /// <summary>
        /// Walks every curtain wall in the view, resolves its code, and rejects it for a missing
        /// box, lying outside the crop, wrong orientation or an empty code, in that order.
        /// Survivors go through the visibility test. Accepted walls get a text label at their label
        /// point, reusing and updating an existing plugin label where there is one. Rejected walls
        /// have their existing label deleted. One diagnostic line is written per wall, and a final
        /// sweep removes labels for walls that were not accepted.
        /// </summary>
        private static void LabelExteriorCurtainWalls(Document doc, View view, BoundingBoxXYZ crop, ProcessResult result)
        {
            if (doc == null || view == null || result == null)
                return;

            TextNoteType cwTagType = GetOrCreateAiCwTagTextType(doc, result);
            // If the plugin text type cannot be obtained, the document's default text note type is
            // used instead.
            ElementId cwTagTypeId = cwTagType != null
                ? cwTagType.Id
                : doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType);

            // The full wall list and the solid cache are shared across all curtain walls, so
            // obstacle geometry is gathered once per element id. The accepted set drives the final
            // stale-label sweep.
            var allWalls = CollectAllWallsInView(doc, view);
            var obstacleCache = new Dictionary<long, List<Solid>>();
            var acceptedWallIds = new HashSet<long>();

            IList<Element> walls;
            try
            {
                walls = new FilteredElementCollector(doc, view.Id)
                    .OfCategory(BuiltInCategory.OST_Walls)
                    .OfClass(typeof(Wall))
                    .WhereElementIsNotElementType()
                    .ToElements();
            }
            catch
            {
                // If the wall collector fails, nothing is counted and no labels are touched or
                // swept.
                return;
            }

            for (int w = 0; w < walls.Count; w++)
            {
                Wall wall = walls[w] as Wall;
                if (wall == null) continue;
                if (!IsCurtainWallElement(wall)) continue;

                // Every curtain wall is counted here, before any of the filters below.
                result.CurtainWallsFound++;

                CurtainWallCodeResolution resolved = CurtainWallCodeResolver.Resolve(wall);
                // A null resolution becomes an empty code with source "none", which later leads to
                // the no-code skip.
                string code = resolved != null ? (resolved.Code ?? "") : "";
                string source = resolved != null ? (resolved.SourceKind ?? "none") : "none";
                string param = resolved != null ? (resolved.ParameterName ?? "") : "";

                // Walls are grouped even when the code is empty; they go under the "" key, which
                // the trace check after the loop relies on.
                RecordCurtainWallCodeGroup(result, code, GalroLiaElementIdCompat.GetValue(wall.Id));

                // For this single element id, the full resolver detail is copied into
                // CurtainWallTrace.
                if (GalroLiaElementIdCompat.GetValue(wall.Id) == 3436031L)
                {
                    result.CurtainWallTrace =
                        "TRACE ElementId=3436031 resolved=\"" + code +
                        "\" source=" + source +
                        " param=" + param +
                        " bip=" + (resolved != null ? resolved.BuiltInParameterName : "") +
                        " Comments.AsString=\"" + (resolved != null ? resolved.InstanceCommentsAsString : "") + "\"" +
                        " Comments.AsValueString=\"" + (resolved != null ? resolved.InstanceCommentsAsValueString : "") + "\"" +
                        " LookupComments=\"" + (resolved != null ? resolved.InstanceCommentsLookupAsString : "") + "\"" +
                        " Mark=\"" + (resolved != null ? resolved.InstanceMarkAsString : "") + "\"" +
                        " TypeMark=\"" + (resolved != null ? resolved.TypeMarkAsString : "") + "\"" +
                        " TypeId=" + (resolved != null ? resolved.TypeId.ToString() : "-");
                }

                string typeName = wall.WallType != null ? (wall.WallType.Name ?? "") : "";
                string kind = wall.WallType != null ? wall.WallType.Kind.ToString() : "?";
                bool hasCurtainGrid = false;
                try { hasCurtainGrid = wall.CurtainGrid != null; } catch { }

                BoundingBoxXYZ wallBb = null;
                try { wallBb = wall.get_BoundingBox(view); } catch { }
                bool hasBbox = (wallBb != null);
                // The crop test only runs when a view box exists, so a wall without a box reports
                // crop=No.
                bool overlapsCrop = hasBbox && BoundingBoxOverlapsCrop(view, crop, wallBb);

                XYZ wallDir = GetWallHorizontalDirection(wall);
                XYZ viewRight = view.RightDirection.Normalize();
                // This is the same parallel test used when collecting facade walls: |cos| of the
                // wall direction against the view's right direction must reach
                // FacadeParallelDotMin.
                bool orientationOk = wallDir != null &&
                    Math.Abs(wallDir.DotProduct(viewRight)) >= FacadeParallelDotMin;

                ElementId hostWallId;
                // Embedded detection runs for every curtain wall, whatever happens later. Its host
                // id is passed to the visibility test.
                bool hasEmbeddedCurtainHost = TryFindEmbeddedCurtainHost(wall, allWalls, out hostWallId);
                if (hasEmbeddedCurtainHost)
                    result.EmbeddedCurtainWalls++;

                // These defaults are what the diagnostic line reports for walls that never reach
                // the visibility evaluation.
                bool hostExemption = false;
                int potentialOccluders = 0;
                int bboxSamples = 0;
                int bboxClear = 0;
                int bboxBlocked = 0;
                int visiblePanelsBb = 0;
                double nearDepth = 0.0;
                double farDepth = 0.0;
                string decisionReason = "";
                string decisionDetail = "";
                string actionTaken = "skipped";
                string skipReason = "";

                bool exterior = false;

                // The first failing check sets the reason. Only the no-code case has its own
                // counter; the earlier rejections show up only in the diagnostics.
                if (!hasBbox)
                {
                    skipReason = "NoBbox";
                    decisionReason = "NoBbox";
                }
                else if (!overlapsCrop)
                {
                    skipReason = "RejectedOutsideCrop";
                    decisionReason = "RejectedOutsideCrop";
                }
                else if (!orientationOk)
                {
                    skipReason = "RejectedWrongOrientation";
                    decisionReason = "RejectedWrongOrientation";
                }
                else if (string.IsNullOrWhiteSpace(code))
                {
                    skipReason = "SkippedNoCode";
                    decisionReason = "SkippedNoCode";
                    result.CurtainWallsSkippedNoCode++;
                }
                else
                {
                    result.CurtainWallsEvaluated++;
                    // The evaluation fills the sampling counts, depths and detail text, and its
                    // decision string selects accept or reject below.
                    EvaluateCurtainWallVisibleFacade(
                        doc,
                        view,
                        wall,
                        wallBb,
                        allWalls,
                        hostWallId,
                        obstacleCache,
                        out hostExemption,
                        out potentialOccluders,
                        out bboxSamples,
                        out bboxClear,
                        out bboxBlocked,
                        out visiblePanelsBb,
                        out nearDepth,
                        out farDepth,
                        out decisionDetail,
                        out decisionReason);
                    // A host exemption is counted only when the wall is embedded and the
                    // evaluation found no potential occluders.
                    if (hostExemption && hasEmbeddedCurtainHost && potentialOccluders == 0)
                        result.HostExemptionsApplied++;

                    if (decisionReason == "AcceptedVisibleFacade" ||
                        decisionReason == "AcceptedVisibleFacadeSingleSample")
                    {
                        exterior = true;
                        // The wall is counted and recorded as accepted before the label exists.
                        // Each failure path below reverses both, so the counters and the set stay
                        // consistent.
                        result.CurtainWallsLabelled++;
                        acceptedWallIds.Add(GalroLiaElementIdCompat.GetValue(wall.Id));
                        XYZ topCentre = GetCurtainWallLabelPoint(view, crop, wall, wallBb);
                        if (topCentre == null)
                        {
                            skipReason = "NoLabelPoint";
                            decisionReason = "NoLabelPoint";
                            exterior = false;
                            result.CurtainWallsLabelled--;
                            acceptedWallIds.Remove(GalroLiaElementIdCompat.GetValue(wall.Id));
                        }
                        else
                        {
                            // An existing plugin label for this wall and code is moved and updated
                            // in place rather than duplicated.
                            TextNote existing = FindPluginCwLabelForWall(doc, view, wall.Id, code);
                            if (existing != null)
                            {
                                // Position, text and type are each updated in their own try, so
                                // one failed change does not stop the others.
                                try { existing.Coord = topCentre; } catch { }
                                try
                                {
                                    if (existing.Text != code)
                                        existing.Text = code;
                                }
                                catch { }
                                try
                                {
                                    if (cwTagTypeId != null && cwTagTypeId != ElementId.InvalidElementId &&
                                        existing.GetTypeId() != cwTagTypeId)
                                        existing.ChangeTypeId(cwTagTypeId);
                                }
                                catch { }
                                // The comment is rewritten so the label keeps the wall-id marker
                                // that the final sweep parses.
                                SiteGroundHelper.TrySetElementComment(existing, BuildCwLabelComment(wall.Id));
                                actionTaken = "reused";
                                result.CurtainWallLabelsReused++;
                            }
                            else
                            {
                                try
                                {
                                    // A new label gets the same wall-id comment, which ties it to
                                    // this wall on later runs.
                                    TextNote note = TextNote.Create(doc, view.Id, topCentre, code, cwTagTypeId);
                                    if (note != null)
                                    {
                                        SiteGroundHelper.TrySetElementComment(note, BuildCwLabelComment(wall.Id));
                                        actionTaken = "created";
                                        result.CurtainWallLabelsCreated++;
                                    }
                                    else
                                    {
                                        skipReason = "CreateFailed";
                                        decisionReason = "CreateFailed";
                                        exterior = false;
                                        result.CurtainWallsLabelled--;
                                        acceptedWallIds.Remove(GalroLiaElementIdCompat.GetValue(wall.Id));
                                    }
                                }
                                catch
                                {
                                    skipReason = "CreateFailed";
                                    decisionReason = "CreateFailed";
                                    exterior = false;
                                    result.CurtainWallsLabelled--;
                                    acceptedWallIds.Remove(GalroLiaElementIdCompat.GetValue(wall.Id));
                                }
                            }
                        }
                    }
                    else
                    {
                        // Every rejection increments the total, then exactly one of the three
                        // category counters based on the reason string.
                        skipReason = decisionReason;
                        result.CurtainWallsRejected++;
                        if (decisionReason == "RejectedHiddenByBasicWall")
                            result.CurtainWallsHiddenByBasicWall++;
                        else if (decisionReason == "RejectedHiddenByCurtainAssembly")
                            result.CurtainWallsHiddenByCurtainAssembly++;
                        else
                            result.CurtainWallsRejectedOther++;

                        // A label left from an earlier accepted run is deleted at once. A failed
                        // delete leaves the action as "skipped".
                        TextNote stale = FindPluginCwLabelForWall(doc, view, wall.Id, code);
                        if (stale != null)
                        {
                            try
                            {
                                doc.Delete(stale.Id);
                                result.CurtainWallLabelsRemoved++;
                                actionTaken = "staleRemoved";
                            }
                            catch { }
                        }
                    }
                }

                // The panel count is gathered only for the diagnostic line, and errors leave it at
                // 0.
                int wallPanelCount = 0;
                try
                {
                    if (wall.CurtainGrid != null)
                        wallPanelCount = wall.CurtainGrid.GetPanelIds().Count;
                }
                catch { }

                // One line is added for every curtain wall, whatever the outcome, so the
                // diagnostics count matches CurtainWallsFound.
                result.CurtainWallDiagnostics.Add(
                    "ElementId=" + GalroLiaElementIdCompat.GetValue(wall.Id).ToString() +
                    " Type=\"" + typeName +
                    "\" Kind=" + kind +
                    " CurtainGrid=" + (hasCurtainGrid ? "Yes" : "No") +
                    " resolvedCode=\"" + code +
                    "\" codeSource=" + source +
                    " codeParam=\"" + param +
                    "\" panelCount=" + wallPanelCount.ToString() +
                    " orientation=" + (orientationOk ? "Ok" : "Reject") +
                    " bbox=" + (hasBbox ? "Yes" : "No") +
                    " crop=" + (overlapsCrop ? "Yes" : "No") +
                    " nearDepth=" + nearDepth.ToString("0.###") +
                    " farDepth=" + farDepth.ToString("0.###") +
                    " samples=" + bboxSamples.ToString() +
                    " clearSamples=" + bboxClear.ToString() +
                    " blockedSamples=" + bboxBlocked.ToString() +
                    " embedded=" + (hasEmbeddedCurtainHost ? "Yes" : "No") +
                    " hostId=" + (hasEmbeddedCurtainHost ? GalroLiaElementIdCompat.GetValue(hostWallId).ToString() : "-") +
                    " hostExemption=" + (hostExemption ? "Yes" : "No") +
                    " potentialOccluders=" + potentialOccluders.ToString() +
                    " visiblePanelsBb=" + visiblePanelsBb.ToString() +
                    " decision=" + decisionReason +
                    " exterior=" + (exterior ? "Yes" : "No") +
                    " action=" + actionTaken +
                    (string.IsNullOrEmpty(skipReason) ? "" : " skip=" + skipReason) +
                    (string.IsNullOrEmpty(decisionDetail) ? "" : " | " + decisionDetail)
                );
            }

            // This sweep also removes plugin labels whose wall was never processed in this loop,
            // as long as their wall id is not in the accepted set.
            result.CurtainWallLabelsRemoved += DeleteStalePluginCwLabels(doc, view, acceptedWallIds);

            // The explanatory trace is written only when no trace was set and every recorded code
            // group key is blank or whitespace.
            if (string.IsNullOrEmpty(result.CurtainWallTrace) && result.CurtainWallCodeGroups != null && result.CurtainWallCodeGroups.Count > 0)
            {
                bool hasResolved = false;
                foreach (var kv in result.CurtainWallCodeGroups)
                {
                    if (!string.IsNullOrWhiteSpace(kv.Key))
                    {
                        hasResolved = true;
                        break;
                    }
                }
                if (!hasResolved)
                {
                    result.CurtainWallTrace =
                        "All CW Comments empty via CurtainWallCodeResolver (ALL_MODEL_INSTANCE_COMMENTS.AsString). " +
                        "Run Curtain Walls command first; Save=No discards in-session CW codes.";
                }
            }
        }

        /// <summary>
        /// Deletes plugin curtain wall labels in the view whose comment carries a wall id not in
        /// the accepted set. Notes without the marker prefix, or whose wall id cannot be parsed,
        /// are kept. A null set means every parseable label is deleted. It returns the number
        /// actually deleted.
        /// </summary>
        private static int DeleteStalePluginCwLabels(Document doc, View view, HashSet<long> acceptedWallIds)
        {
            int deleted = 0;
            if (doc == null || view == null)
                return 0;

            try
            {
                // Ids are gathered first and deleted afterwards, so the collected element list is
                // not changed while it is being read.
                var toDelete = new List<ElementId>();
                var notes = new FilteredElementCollector(doc, view.Id)
                    .OfClass(typeof(TextNote))
                    .WhereElementIsNotElementType()
                    .ToElements();

                for (int i = 0; i < notes.Count; i++)
                {
                    TextNote note = notes[i] as TextNote;
                    if (note == null) continue;
                    string comment = SiteGroundHelper.GetElementComment(note);
                    if (string.IsNullOrEmpty(comment)) continue;
                    if (!GalroLiaNamedIdentities.StartsWithAny(
                            comment,
                            AiElevationCwLabelComment,
                            AiElevationCwLabelCommentLegacy))
                        continue;
                    long wallId;
                    if (!TryParseCwLabelWallId(comment, out wallId)) continue;
                    if (acceptedWallIds != null && acceptedWallIds.Contains(wallId)) continue;
                    toDelete.Add(note.Id);
                }

                for (int i = 0; i < toDelete.Count; i++)
                {
                    // Each delete is tried alone, so one failure neither stops the rest nor adds
                    // to the count.
                    try
                    {
                        doc.Delete(toDelete[i]);
                        deleted++;
                    }
                    catch { }
                }
            }
            catch { }

            return deleted;
        }

        /// <summary>
        /// Groups element ids by code, with null stored under "". For example, two walls with code
        /// "CW1" give one entry "CW1" → [id1, id2], and recording the same id again changes
        /// nothing.
        /// </summary>
        private static void RecordCurtainWallCodeGroup(ProcessResult result, string code, long elementId)
        {
            if (result == null || result.CurtainWallCodeGroups == null) return;
            string normalizedCode = code ?? "";
            List<long> ids;
            // A key present with a null list is replaced by a fresh list.
            if (!result.CurtainWallCodeGroups.TryGetValue(normalizedCode, out ids) || ids == null)
            {
                ids = new List<long>();
                result.CurtainWallCodeGroups[normalizedCode] = ids;
            }
            if (!ids.Contains(elementId))
                ids.Add(elementId);
        }

        /// <summary>
        /// A wall counts as curtain when its type kind is Curtain, or failing that, when it exposes
        /// a curtain grid. An exception on the grid check gives false.
        /// </summary>
        private static bool IsCurtainWallElement(Wall wall)
        {
            if (wall == null) return false;
            try
            {
                if (wall.WallType != null && wall.WallType.Kind == WallKind.Curtain)
                    return true;
            }
            catch { }

            try
            {
                return wall.CurtainGrid != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns every wall instance in the view. A collector failure leaves the list empty, or
        /// partly filled if it failed midway.
        /// </summary>
        private static List<Wall> CollectAllWallsInView(Document doc, View view)
        {
            var walls = new List<Wall>();
            if (doc == null || view == null) return walls;
            try
            {
                IList<Element> raw = new FilteredElementCollector(doc, view.Id)
                    .OfClass(typeof(Wall))
                    .WhereElementIsNotElementType()
                    .ToElements();

                for (int i = 0; i < raw.Count; i++)
                {
                    Wall wall = raw[i] as Wall;
                    if (wall != null)
                        walls.Add(wall);
                }
            }
            catch { }

            return walls;
        }

        /// <summary>
        /// Searches non-curtain walls for one whose inserts include this curtain wall. The
        /// arguments ask for embedded walls and shared embedded inserts, but not rectangular
        /// openings or shadows. The first match sets hostWallId and returns true; otherwise the id
        /// stays invalid.
        /// </summary>
        private static bool TryFindEmbeddedCurtainHost(
            Wall curtain,
            List<Wall> candidateHosts,
            out ElementId hostWallId)
        {
            hostWallId = ElementId.InvalidElementId;
            if (curtain == null || candidateHosts == null)
                return false;

            for (int i = 0; i < candidateHosts.Count; i++)
            {
                Wall host = candidateHosts[i];
                // Curtain walls and the wall itself are never considered as hosts.
                if (host == null || host.Id == curtain.Id || IsCurtainWallElement(host))
                    continue;

                try
                {
                    // A wall whose insert query throws is skipped, and the search goes on with the
                    // next candidate.
                    IList<ElementId> inserted = host.FindInserts(false, false, true, true);
                    if (inserted == null)
                        continue;
                    for (int j = 0; j < inserted.Count; j++)
                    {
                        if (inserted[j] == curtain.Id)
                        {
                            hostWallId = host.Id;
                            return true;
                        }
                    }
                }
                catch { }
            }

            return false;
        }
    }
}
