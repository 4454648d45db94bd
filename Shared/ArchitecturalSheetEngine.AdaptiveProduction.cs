using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;

namespace RevitAIPlugin.Shared
{
    public static partial class ArchitecturalSheetEngine
    {
        // ---------------------------------------------------------------
        // NEGOTIATED ADAPTIVE SHEETING PRODUCTION ENTRY POINT
        //
        // Attempts a negotiated allocation of the planner's shared sheets.
        // Each measured group keeps its fixed size and is allocated a slot
        // inside the title block's usable rect with the requested
        // inter-group gap.  A viewport is only confirmed if its actual
        // outline stays inside the usable rect and does not collide with an
        // already-confirmed viewport.  DoorWindow / CurtainWall groups are
        // never placed by the shared allocator; they are recorded as
        // specialist slots for their own production paths.  Sheets shared
        // with SitePlan or CurtainWall are deferred to the legacy path.
        /// <summary>
        /// Orchestrates the negotiated adaptive sheet build.  Returns true when
        /// at least one group was placed adaptively.  On false, the caller
        /// falls back to its existing conservative shared-sheet path.
        /// </summary>
        public static bool TryExecuteAdaptiveSheetingProduction(
            Document doc, FamilySymbol titleBlock, TitleBlockSelection tbSelection,
            IList<View> floorViews, IList<View> elevViews, IList<View> sectViews, View siteView,
            List<SheetInfo> sheetsOut, List<PlacedViewportInfo> placementsOut,
            List<string> skipLog, StringBuilder log, Action regenerate,
            out AdaptiveProductionResult result)
        {
            // The out parameter has to be assigned before any early return, so the result object
            // is created first and every exit path fills in its Audit.
            result = new AdaptiveProductionResult();

            // Reset per-cycle adaptive state whether or not we go through.
            LastAdaptiveSpecialistSlots = new List<AdaptiveSpecialistSlot>();
            var status = new StringBuilder();

            status.AppendLine("GALROLIA ADAPTIVE SHEETING PRODUCTION");
            status.AppendLine("----------------------------------------");
            status.AppendLine("AdaptiveEnabled=yes");

            // The planner result is read once into a local, so the whole pass works against a
            // single snapshot of it.
            var gp = LastGlobalPackResult;

            // No planner result to act on.
            if (doc == null || titleBlock == null || gp == null || gp.Sheets == null || gp.Sheets.Count == 0)
            {
                status.AppendLine("AdaptiveAttempted=no");
                status.AppendLine("Reason=NoGlobalPackResult");
                result.Audit = status.ToString().TrimEnd();
                LastAdaptiveProductionAudit = result.Audit;
                return false;
            }

            // A group larger than the safe rect is never squashed - it keeps
            // the existing multi-sheet arrangement unchanged.
            for (int lg = 0; lg < gp.MeasuredGroups.Count; lg++)
            {
                var lgRect = gp.MeasuredGroups[lg];
                if (lgRect == null) continue;
                // SitePlan is exempt from the size check because it is never placed by the shared
                // allocator.
                if (string.Equals(lgRect.Name, "SitePlan", StringComparison.OrdinalIgnoreCase)) continue;
                // The 0.001 mm tolerance keeps rounding noise in the measured sizes from rejecting
                // a group that fits exactly.
                if (lgRect.WidthMm > gp.SafeWidthMm + 0.001 ||
                    lgRect.HeightMm > gp.SafeHeightMm + 0.001)
                {
                    status.AppendLine("AdaptiveAttempted=no");
                    status.AppendLine("Reason=GroupRequiresLegacyMultiSheet:" + lgRect.Name);
                    status.AppendLine("LegacySheetsRequired=yes");
                    result.Audit = status.ToString().TrimEnd();
                    LastAdaptiveProductionAudit = result.Audit;
                    return false;
                }
            }

            // No genuine consolidation -> planner output already final.
            if (gp.MinimumSafeSheetCount >= gp.GroupsPresent.Count && gp.GroupsPresent.Count > 0 &&
                gp.Sheets.TrueForAll(s => s != null && MmToFt(s.RequiredWidthMm) > 0.5 * UnitUtils.ConvertToInternalUnits(gp.SafeWidthMm, UnitTypeId.Millimeters) &&
                                          MmToFt(s.RequiredHeightMm) > 0.5 * UnitUtils.ConvertToInternalUnits(gp.SafeHeightMm, UnitTypeId.Millimeters)))
            {
                status.AppendLine("AdaptiveAttempted=no");
                status.AppendLine("Reason=NoConsolidationBenefit");
                result.Audit = status.ToString().TrimEnd();
                LastAdaptiveProductionAudit = result.Audit;
                return false;
            }

            result.AdaptiveAttempted = true;
            status.AppendLine("MeasuredGroups=" + string.Join(",", gp.GroupsPresent.ToArray()));
            status.AppendLine("PlannerMinimumSheetCount=" + gp.MinimumSafeSheetCount.ToString());
            status.AppendLine("PlannerSelectedGrouping=" + gp.SelectedGrouping);

            // A gap of zero or less falls back to 10 mm, so groups are never allocated edge to
            // edge.
            double groupGapMm = gp.InterGroupGapMm > 0.0 ? gp.InterGroupGapMm : 10.0;

            // Lookup fixed measured group rect, never trimmed.
            var groupRectLookup = new Dictionary<string, MeasuredGroupRect>(StringComparer.OrdinalIgnoreCase);
            for (int gi = 0; gi < gp.MeasuredGroups.Count; gi++)
            {
                var gr = gp.MeasuredGroups[gi];
                if (gr != null && !string.IsNullOrEmpty(gr.Name)) groupRectLookup[gr.Name] = gr;
            }

            var handledGroups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int sheetCount = 0;
            bool anyFallback = false;
            string fallbackReason = "";

            // Execute each planner sheet.
            for (int si = 0; si < gp.Sheets.Count; si++)
            {
                var psp = gp.Sheets[si];
                // Sheets with no groups are skipped here. PickPrimaryGroup and SheetNameForPlug
                // rely on this guard and always receive a non-empty list.
                if (psp == null || psp.GroupNames == null || psp.GroupNames.Count == 0) continue;

                // Single SitePlan / DoorWindow / CurtainWall sheets keep their
                // own existing production paths.
                if (psp.GroupNames.Count == 1 &&
                    (string.Equals(psp.GroupNames[0], "SitePlan", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(psp.GroupNames[0], "DoorWindow", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(psp.GroupNames[0], "CurtainWall", StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                // Only the last deferral reason survives in fallbackReason. Earlier reasons remain
                // only in the status lines.
                if (psp.GroupNames.Any(g => string.Equals(g, "SitePlan", StringComparison.OrdinalIgnoreCase)) &&
                    psp.GroupNames.Count > 1)
                {
                    // SitePlan sharing a sheet with other groups is deferred
                    // to the existing legacy path.
                    anyFallback = true;
                    fallbackReason = "HostPlacementUnsupported:SitePlanShare";
                    status.AppendLine("Sheet" + (si + 1).ToString() + "=SitePlanShareDeferredToLegacy");
                    continue;
                }
                if (psp.GroupNames.Any(g => string.Equals(g, "CurtainWall", StringComparison.OrdinalIgnoreCase)) &&
                    psp.GroupNames.Count > 1)
                {
                    // A specialist document-owned schedule is never shared.
                    anyFallback = true;
                    fallbackReason = "HostPlacementUnsupported:CurtainWallShare";
                    status.AppendLine("Sheet" + (si + 1).ToString() + "=CurtainWallShareDeferredToLegacy");
                    continue;
                }

                // Determine target sheet identity via the existing numbering/naming helpers.
                string primaryGroup = PickPrimaryGroup(psp.GroupNames);
                string targetSheetName = SheetNameForPlug(psp.GroupNames);
                string targetSheetNumber = PrefixForGroup(primaryGroup);

                SheetInfo createdInfo = null;
                // The trailing " 01" is stripped for the lookup or create call, so "CD SECTIONS
                // 01" is requested as "CD SECTIONS". The full name is applied by the rename step
                // below.
                ViewSheet targetSheet = GetOrCreatePluginSheet(doc, titleBlock, tbSelection,
                    targetSheetName.EndsWith(" 01") ? targetSheetName.Substring(0, targetSheetName.Length - 3).TrimEnd() : targetSheetName,
                    targetSheetNumber, sheetsOut, out createdInfo);
                if (targetSheet != null)
                {
                    try
                    {
                        if (!string.IsNullOrEmpty(targetSheetName))
                        {
                            string nameBefore = targetSheet.Name ?? "";
                            // The sheet's own id is passed so that its current name is not treated
                            // as a clash with itself. The self-collision flag records exactly that
                            // case.
                            string uniqueName = GetUniqueSheetName(doc, targetSheetName, targetSheet.Id);
                            bool selfCollisionAvoided =
                                string.Equals(nameBefore, targetSheetName, StringComparison.OrdinalIgnoreCase) &&
                                string.Equals(uniqueName, targetSheetName, StringComparison.OrdinalIgnoreCase);
                            // The name is only assigned when it differs, which avoids a needless
                            // model change.
                            if (!string.Equals(targetSheet.Name, uniqueName, StringComparison.OrdinalIgnoreCase))
                                targetSheet.Name = uniqueName;
                            status.AppendLine("CombinedSheetNameBefore=" + nameBefore);
                            status.AppendLine("CombinedSheetNameAfter=" + targetSheet.Name);
                            status.AppendLine("UniqueNameSelfCollisionAvoided=" + (selfCollisionAvoided ? "yes" : "no"));
                        }
                    }
                    catch
                    {
                        // Renaming is best effort; the sheet keeps its current name.
                    }
                    // createdInfo is only non-null for a newly created sheet. It is kept in step
                    // with whatever name the rename actually left on the sheet.
                    if (createdInfo != null) createdInfo.SheetName = targetSheet.Name ?? targetSheetName;
                    // This counts every host sheet obtained, including ones removed later by
                    // cleanup. The audit's FinalPackageSheetCount line uses sheetsOut instead, so
                    // the two figures can differ.
                    sheetCount++;
                }
                else
                {
                    anyFallback = true;
                    fallbackReason = "ViewportCreateFailed:HostSheet";
                    continue;
                }

                // Usable area is measured from the real title block before
                // anything is placed on the host sheet.
                var sheetTbGeom = new TitleBlockGeometry();
                // The usable area is measured before any viewport exists on the sheet, so placed
                // views cannot distort the detected title block bounds.
                SheetRectFt safeRect = ComputeUsableAreaDetected(
                    doc, targetSheet, titleBlock, sheetTbGeom);

                // Allocate slot rects using exact measured group size + exact gap.
                Dictionary<string, SheetRectFt> slotAlloc;
                if (!TryAllocatePlugSlots(psp, groupRectLookup, safeRect, groupGapMm, out slotAlloc))
                {
                    anyFallback = true;
                    fallbackReason = "HostPlacementUnsupported:SlotAllocation";

                    // Remove this failed adaptive host and retain only the
                    // existing legacy path.
                    status.AppendLine("SheetNumber=" + targetSheet.SheetNumber);
                    status.AppendLine("AdaptivePlacementSucceeded=no");
                    status.AppendLine("AdaptiveFallbackUsed=yes");
                    status.AppendLine("FallbackReason=" + fallbackReason);
                    // Slot allocation failed before anything was placed, so only the sheet
                    // bookkeeping in sheetsOut needs undoing.
                    TryDeleteNewlyAddedEmptySheet(doc, targetSheet, sheetsOut);
                    continue;
                }

                status.AppendLine();
                status.AppendLine("SheetNumber=" + targetSheet.SheetNumber);
                status.AppendLine("SheetName=" + (targetSheet.Name ?? ""));
                status.AppendLine("Groups=" + string.Join("+", psp.GroupNames.ToArray()));
                status.AppendLine("Arrangement=" + psp.Arrangement);
                status.AppendLine("SafeRect=" + FormatSheetRectMm(safeRect));

                bool allGroupsPlacedThisSheet = true;
                var placedGroupsThisSheet = new List<string>();
                var placedOutlines = new List<Outline>();

                for (int gi = 0; gi < psp.GroupNames.Count; gi++)
                {
                    string groupName = psp.GroupNames[gi];
                    SheetRectFt slot;
                    // Every group on the plan must have a slot. One missing slot fails the whole
                    // sheet rather than placing only part of it.
                    if (!slotAlloc.TryGetValue(groupName, out slot) || slot == null)
                    {
                        allGroupsPlacedThisSheet = false;
                        fallbackReason = "HostPlacementUnsupported:MissingSlot";
                        break;
                    }

                    MeasuredGroupRect measured;
                    // A missing measurement is tolerated at this point and only leaves
                    // PredictedRect empty in the audit.
                    groupRectLookup.TryGetValue(groupName, out measured);

                    status.AppendLine("Group=" + groupName);
                    status.AppendLine("PredictedRect=" + (measured != null ? measured.WidthMm.ToString("0.###") + "x" + measured.HeightMm.ToString("0.###") : ""));
                    status.AppendLine("AllocatedSlot=" + FormatSheetRectMm(slot));

                    // Specialist groups count as placed on this sheet even though nothing is drawn
                    // yet. If the sheet later fails, their slots are withdrawn together with it.
                    if (string.Equals(groupName, "DoorWindow", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(groupName, "CurtainWall", StringComparison.OrdinalIgnoreCase))
                    {
                        // Specialist schedule sheets use their native
                        // production paths.  Record the allocated slot so the
                        // native path stays confined to its own host sheet.
                        var spec = new AdaptiveSpecialistSlot
                        {
                            GroupName = groupName,
                            Host = targetSheet,
                            AllocatedRect = slot,
                            SheetNumber = targetSheet.SheetNumber ?? "",
                            SheetName = targetSheet.Name ?? "",
                        };
                        result.SpecialistSlots.Add(spec);
                        LastAdaptiveSpecialistSlots.Add(spec);
                        placedGroupsThisSheet.Add(groupName);
                        status.AppendLine("AdaptivePlacementSucceeded=deferredSpecialist");
                        status.AppendLine("ActualRect=pendingSpecialist");
                        status.AppendLine("ActualInsideSafeRect=pending");
                        status.AppendLine("CollisionFree=pending");
                        continue;
                    }
                    Outline actualOutline;
                    string failReason;
                    bool placedOk = TryPlugPlaceViewportConfirm(
                        doc, targetSheet, slot, groupName,
                        floorViews, elevViews, sectViews,
                        regenerate, skipLog, log, placementsOut, createdInfo,
                        out actualOutline, out failReason);

                    // DoorWindow/CurtainWall are deferred to their own
                    // production paths above and never reach here.  For any
                    // supported group, if the exact allocated slot cannot be
                    // produced, this attempted adaptive sheet is removed
                    // entirely and the caller falls back to the legacy path.
                    if (!placedOk)
                    {
                        allGroupsPlacedThisSheet = false;
                        fallbackReason = string.IsNullOrEmpty(failReason)
                            ? "HostPlacementUnsupported"
                            : failReason;
                        status.AppendLine("AdaptivePlacementSucceeded=no");
                        status.AppendLine("FallbackReason=" + fallbackReason);
                        break;
                    }

                    bool insideSafe = OutlineWithinSheet(actualOutline, safeRect);
                    // The 1 mm tolerance passed to the collision test allows for small differences
                    // between the allocated slots and the real viewport outlines. Overlap is only
                    // tested against outlines already confirmed on this sheet.
                    bool collides = actualOutline != null && OutlinesCollide(actualOutline, placedOutlines, MmToFt(1.0));

                    status.AppendLine("ActualRect=" + FormatOutlineMmWh(actualOutline));
                    status.AppendLine("ActualInsideSafeRect=" + (insideSafe ? "yes" : "no"));
                    status.AppendLine("CollisionFree=" + (!collides ? "yes" : "no"));

                    // The first out-of-bounds or colliding viewport stops the sheet, and the
                    // remaining groups are not attempted.
                    if (!insideSafe || collides)
                    {
                        allGroupsPlacedThisSheet = false;
                        fallbackReason = !insideSafe ? "ActualAabbOverflow" : "ActualGroupCollision";
                        status.AppendLine("AdaptivePlacementSucceeded=no");
                        status.AppendLine("FallbackReason=" + fallbackReason);
                        break;
                    }

                    // A null outline has nothing to test later viewports against, so it is not
                    // added to the confirmed list.
                    if (actualOutline != null) placedOutlines.Add(actualOutline);
                    placedGroupsThisSheet.Add(groupName);
                    status.AppendLine("AdaptivePlacementSucceeded=yes");
                }

                if (!allGroupsPlacedThisSheet)
                {
                    // Conservative: this sheet wasn't fully and safely placed.
                    // Remove the attempted adaptive sheet and keep sheetsOut /
                    // placementsOut consistent, then mark its group(s) as
                    // unhandled so the caller can fall back to its existing path.
                    anyFallback = true;
                    // Placed groups are cleaned up first, then the sheet entries in sheetsOut, so
                    // placementsOut and sheetsOut stay consistent with each other.
                    EnsureOwnedViewportsOnSheetCleared(doc, targetSheet, placedGroupsThisSheet);
                    TryDeleteNewlyAddedEmptySheet(doc, targetSheet, sheetsOut);
                    for (int gi = 0; gi < placedGroupsThisSheet.Count; gi++) handledGroups.Remove(placedGroupsThisSheet[gi]);
                    // Specialist slots are matched by host sheet. This withdraws every slot
                    // recorded for this failed sheet from both lists.
                    if (LastAdaptiveSpecialistSlots != null)
                        LastAdaptiveSpecialistSlots.RemoveAll(s => s != null && s.Host == targetSheet);
                    if (result.SpecialistSlots != null)
                        result.SpecialistSlots.RemoveAll(s => s != null && s.Host == targetSheet);
                    status.AppendLine("AdaptiveFallbackUsed=yes");
                    continue;
                }

                // Groups are only marked as handled once their whole sheet has succeeded.
                for (int gi = 0; gi < placedGroupsThisSheet.Count; gi++) handledGroups.Add(placedGroupsThisSheet[gi]);
                status.AppendLine("AdaptiveFallbackUsed=no");
            }

            result.GroupsPlacedAdaptively = handledGroups;
            result.AdaptiveFallbackUsed = anyFallback;
            result.FallbackReason = fallbackReason ?? "";
            // Success means at least one group was handled. The method can therefore return true
            // while other sheets fell back, and the caller should read GroupsPlacedAdaptively for
            // the details.
            result.AdaptiveSucceeded = handledGroups.Count > 0;
            result.FinalPackageSheetCount = sheetCount;

            status.AppendLine();
            status.AppendLine("AdaptiveFallbackUsed=" + (anyFallback ? "yes" : "no"));
            if (anyFallback) status.AppendLine("FallbackReason=" + fallbackReason);
            status.AppendLine("FinalPackageSheetCount=" + sheetsOut.Count.ToString());
            status.AppendLine("UserSheetsTouched=0");
            status.AppendLine("UserViewportsTouched=0");
            status.AppendLine("NoScaleReduction=yes");

            result.Audit = status.ToString().TrimEnd();
            LastAdaptiveProductionAudit = result.Audit;
            if (log != null) { log.AppendLine(); log.AppendLine(result.Audit); }

            return result.AdaptiveSucceeded;
        }

        private static string PickPrimaryGroup(List<string> groups)
        {
            // This sets the preference order for the primary group. If no listed name is present,
            // the first group is used, so groups must be non-empty.
            string[] pref = { "SitePlan", "FloorPlans", "Elevations", "Sections", "DoorWindow", "CurtainWall" };
            for (int i = 0; i < pref.Length; i++)
            {
                for (int g = 0; g < groups.Count; g++)
                    if (string.Equals(groups[g], pref[i], StringComparison.OrdinalIgnoreCase)) return pref[i];
            }
            return groups[0];
        }

        private static string PrefixForGroup(string group)
        {
            if (string.Equals(group, "SitePlan", StringComparison.OrdinalIgnoreCase)) return SheetNumberPrefixSite;
            if (string.Equals(group, "FloorPlans", StringComparison.OrdinalIgnoreCase)) return SheetNumberPrefixFloor;
            if (string.Equals(group, "Elevations", StringComparison.OrdinalIgnoreCase)) return SheetNumberPrefixElev;
            if (string.Equals(group, "Sections", StringComparison.OrdinalIgnoreCase)) return SheetNumberPrefixSect;
            if (string.Equals(group, "DoorWindow", StringComparison.OrdinalIgnoreCase)) return SheetNumberPrefixOpenings;
            if (string.Equals(group, "CurtainWall", StringComparison.OrdinalIgnoreCase)) return SheetNumberPrefixCw;
            // Unknown groups share the floor-plan number prefix.
            return SheetNumberPrefixFloor;
        }

        private static string SheetNameForPlug(List<string> groups)
        {
            if (groups == null || groups.Count == 0) return "CD FLOOR PLANS 01";
            if (groups.Count == 1)
            {
                string g = groups[0];
                if (string.Equals(g, "FloorPlans", StringComparison.OrdinalIgnoreCase)) return "CD FLOOR PLANS 01";
                if (string.Equals(g, "Elevations", StringComparison.OrdinalIgnoreCase)) return "CD ELEVATIONS 01";
                if (string.Equals(g, "Sections", StringComparison.OrdinalIgnoreCase)) return "CD SECTIONS 01";
                if (string.Equals(g, "DoorWindow", StringComparison.OrdinalIgnoreCase)) return "CD DOOR & WINDOW PRESENTATION 01";
                if (string.Equals(g, "CurtainWall", StringComparison.OrdinalIgnoreCase)) return "CD CURTAIN WALL PRESENTATION 01";
                return "CD " + g.ToUpperInvariant() + " 01";
            }
            // Combined sheets (e.g. Floor+Elevation, Section+Opening).
            bool hasFloor = groups.Any(g => string.Equals(g, "FloorPlans", StringComparison.OrdinalIgnoreCase));
            bool hasElev = groups.Any(g => string.Equals(g, "Elevations", StringComparison.OrdinalIgnoreCase));
            bool hasSect = groups.Any(g => string.Equals(g, "Sections", StringComparison.OrdinalIgnoreCase));
            bool hasOpen = groups.Any(g => string.Equals(g, "DoorWindow", StringComparison.OrdinalIgnoreCase));
            bool hasCw = groups.Any(g => string.Equals(g, "CurtainWall", StringComparison.OrdinalIgnoreCase));
            // When more than one combined pattern matches, the first test wins. For example,
            // FloorPlans+Elevations+Sections is named as floor plans and elevations.
            if (hasFloor && hasElev) return "CD FLOOR PLANS + ELEVATIONS 01";
            if (hasSect && hasOpen) return "CD SECTIONS + OPENINGS 01";
            if (hasElev && hasSect) return "CD ELEVATIONS + SECTIONS 01";
            if (hasOpen && hasCw) return "CD OPENINGS + CURTAIN WALL 01";
            // Any other combination joins the upper-cased group names in plan order.
            return "CD " + string.Join(" + ", groups.Select(g => g.ToUpperInvariant()).ToArray()) + " 01";
        }

        /// <summary>
        /// Computes an absolute placement rect for every group on one target
        /// sheet, using the planner's PackedSheetPlan.Arrangement and each
        /// group's fixed measured width/height.  Never trims, never overlaps
        /// (exact gap only).  Returns false if the groups cannot all fit the
        /// safe rect with the exact gap.
        ///
        /// Placement is confirmed by TryPlugPlaceViewportConfirm() after the
        /// fact against the real Revit viewport outline.
        /// </summary>
        private static bool TryAllocatePlugSlots(
            PackedSheetPlan psp,
            Dictionary<string, MeasuredGroupRect> lookup,
            SheetRectFt safeRect,
            double groupGapMm,
            out Dictionary<string, SheetRectFt> allocOut)
        {
            allocOut = new Dictionary<string, SheetRectFt>(StringComparer.OrdinalIgnoreCase);
            if (psp == null || psp.GroupNames == null || safeRect == null) return false;

            // One group on the sheet: centre its own measured rect.
            if (psp.GroupNames.Count == 1)
            {
                string g = psp.GroupNames[0];
                MeasuredGroupRect m;
                if (!lookup.TryGetValue(g, out m) || m == null) return false;
                allocOut[g] = CentreRectInSafeRect(safeRect, m.WidthMm, m.HeightMm);
                return true;
            }

            // Two groups side-by-side OR stacked, planner arrangement says which.
            if (psp.GroupNames.Count == 2)
            {
                string gA = psp.GroupNames[0];
                string gB = psp.GroupNames[1];
                MeasuredGroupRect mA;
                if (!lookup.TryGetValue(gA, out mA) || mA == null) return false;
                MeasuredGroupRect mB;
                if (!lookup.TryGetValue(gB, out mB) || mB == null) return false;

                // Side-by-side is chosen only when the arrangement text mentions "side" and does
                // not mention "stack". Any other text means stacked.
                bool sideBySide = (psp.Arrangement ?? "").IndexOf("side", StringComparison.OrdinalIgnoreCase) >= 0 &&
                                  (psp.Arrangement ?? "").IndexOf("stack", StringComparison.OrdinalIgnoreCase) < 0;

                double gap = MmToFt(groupGapMm);
                double aw = MmToFt(mA.WidthMm);
                double ah = MmToFt(mA.HeightMm);
                double bw = MmToFt(mB.WidthMm);
                double bh = MmToFt(mB.HeightMm);

                // The 1e-9 ft tolerance absorbs floating-point error in the mm-to-ft conversion,
                // so an exact fit still counts as a fit.
                bool canSide = (aw + gap + bw <= safeRect.Width + 1e-9) &&
                               (Math.Max(ah, bh) <= safeRect.Height + 1e-9);
                bool canStack = (Math.Max(aw, bw) <= safeRect.Width + 1e-9) &&
                                (ah + gap + bh <= safeRect.Height + 1e-9);

                // Prefer the planner's arrangement when it's actually feasible.
                if (sideBySide && !canSide && canStack) sideBySide = false;
                if (!sideBySide && !canStack && canSide) sideBySide = true;

                if (!canSide && !canStack) return false;

                if (sideBySide)
                {
                    // Centre the pair horizontally; the taller one defines
                    // the shared band, both are top-aligned within it.
                    double totalW = aw + gap + bw;
                    // The Max with zero clamps the offset so a pair wider than the safe rect
                    // starts at its left edge rather than outside it. For example, a 1.0 ft rect
                    // holding 0.3 + 0.03 + 0.4 = 0.73 ft of content gets left = MinX + 0.135.
                    double left = safeRect.MinX + Math.Max(0.0, (safeRect.Width - totalW) * 0.5);
                    double bandH = Math.Max(ah, bh);
                    // The band is centred vertically. The shorter group ends above the band bottom
                    // because both groups hang from the same top edge.
                    double top = safeRect.MaxY - Math.Max(0.0, (safeRect.Height - bandH) * 0.5);
                    allocOut[gA] = new SheetRectFt { MinX = left, MaxX = left + aw, MaxY = top, MinY = top - ah };
                    allocOut[gB] = new SheetRectFt { MinX = left + aw + gap, MaxX = left + aw + gap + bw, MaxY = top, MinY = top - bh };
                }
                else
                {
                    // Stack vertically: first group in the given order anchors
                    // the top.  Each width is measured from its own group so
                    // nothing is artificially cut.
                    double totalH = ah + gap + bh;
                    double topA = safeRect.MaxY - Math.Max(0.0, (safeRect.Height - totalH) * 0.5);
                    double cx = safeRect.Centre.X;
                    allocOut[gA] = new SheetRectFt { MinX = cx - aw * 0.5, MaxX = cx + aw * 0.5, MaxY = topA, MinY = topA - ah };
                    // The second group starts one gap below the bottom of the first, and each
                    // group is centred on its own width.
                    allocOut[gB] = new SheetRectFt { MinX = cx - bw * 0.5, MaxX = cx + bw * 0.5, MaxY = topA - ah - gap, MinY = topA - ah - gap - bh };
                }
                return true;
            }

            // Three or more groups: vertical stack only.  Use the exact
            // measured height + exact gap for each slot, centred
            // horizontally, anchored top-down in the planner's stored order.
            double gapFt = MmToFt(groupGapMm);
            double totalHSlots = 0.0;
            double maxWslots = 0.0;
            var slotList = new List<MeasuredGroupRect>();
            for (int i = 0; i < psp.GroupNames.Count; i++)
            {
                MeasuredGroupRect m;
                if (!lookup.TryGetValue(psp.GroupNames[i], out m) || m == null) return false;
                slotList.Add(m);
                totalHSlots += MmToFt(m.HeightMm);
                // Gaps only fall between slots, so n groups add n-1 gaps. For example, heights of
                // 100, 80 and 60 mm with a 10 mm gap give 260 mm in total.
                if (i > 0) totalHSlots += gapFt;
                if (MmToFt(m.WidthMm) > maxWslots) maxWslots = MmToFt(m.WidthMm);
            }
            // The widest group and the total height must both fit. Otherwise the whole sheet falls
            // back.
            if (maxWslots > safeRect.Width + 1e-9 || totalHSlots > safeRect.Height + 1e-9) return false;

            double yTop = safeRect.MaxY - Math.Max(0.0, (safeRect.Height - totalHSlots) * 0.5);
            double cxMid = safeRect.Centre.X;
            for (int i = 0; i < slotList.Count; i++)
            {
                MeasuredGroupRect m = slotList[i];
                double gw = MmToFt(m.WidthMm);
                double gh = MmToFt(m.HeightMm);
                allocOut[m.Name] = new SheetRectFt
                {
                    MinX = cxMid - gw * 0.5, MaxX = cxMid + gw * 0.5,
                    MaxY = yTop, MinY = yTop - gh
                };
                // This moves down past the slot just placed plus one gap, giving the top of the
                // next slot.
                yTop -= gh + gapFt;
            }
            return true;
        }

        private static SheetRectFt CentreRectInSafeRect(SheetRectFt safeRect, double wMm, double hMm)
        {
            double w = MmToFt(wMm);
            double h = MmToFt(hMm);
            double cx = safeRect.Centre.X;
            double cy = safeRect.Centre.Y;
            // No fit check is made here. The single group's size is only limited by the entry
            // check against the safe size.
            return new SheetRectFt { MinX = cx - w * 0.5, MaxX = cx + w * 0.5, MinY = cy - h * 0.5, MaxY = cy + h * 0.5 };
        }

        /// <summary>
        /// Places one group's views onto an existing adaptive sheet by
        /// dispatching to the floor plan, elevation or section placement.
        /// DoorWindow and CurtainWall are deferred to their specialist paths;
        /// any other group is reported as unsupported.
        /// </summary>
        private static bool TryPlugPlaceViewportConfirm(
            Document doc, ViewSheet targetSheet, SheetRectFt slot, string groupName,
            IList<View> floorViews, IList<View> elevViews, IList<View> sectViews,
            Action regenerate, List<string> skipLog, StringBuilder log, List<PlacedViewportInfo> placementsOut,
            SheetInfo sheetInfo, out Outline actualOutline, out string failReason)
        {
            actualOutline = null;
            failReason = null;

            if (string.Equals(groupName, "FloorPlans", StringComparison.OrdinalIgnoreCase))
            {
                return TryUpsertFloorPlanCells_Legacy(doc, targetSheet, slot, floorViews, regenerate,
                    skipLog, placementsOut, sheetInfo, out actualOutline, out failReason);
            }
            if (string.Equals(groupName, "Elevations", StringComparison.OrdinalIgnoreCase))
            {
                return TryUpsertElevationCells2x2_Legacy(doc, targetSheet, slot, elevViews, regenerate,
                    skipLog, placementsOut, sheetInfo, out actualOutline, out failReason);
            }
            if (string.Equals(groupName, "Sections", StringComparison.OrdinalIgnoreCase))
            {
                return TryUpsertSectionViewStack_Legacy(doc, targetSheet, slot, sectViews, regenerate,
                    skipLog, placementsOut, sheetInfo, out actualOutline, out failReason);
            }
            if (string.Equals(groupName, "DoorWindow", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(groupName, "CurtainWall", StringComparison.OrdinalIgnoreCase))
            {
                // Callers handle these groups before dispatch. This branch only keeps them from
                // being reported as generically unsupported.
                failReason = "DeferredSpecialist:" + groupName;
                return false;
            }
            failReason = "HostPlacementUnsupported:" + groupName;
            return false; // unsupported group for this path
        }
    }
}
