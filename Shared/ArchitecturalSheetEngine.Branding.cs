/*
 * Places a logo image on drawing sheets of a Revit document, checks the result and records each
 * step as key=value lines in a text log. BrandGalroLiaPackageSheets picks sheets by name or number
 * prefix and opens one transaction. For each sheet it detects the title block geometry and calls
 * PlaceGalroLiaLogoOnSheet. That method checks the branding mode and policy, finds the image file,
 * reuses or imports an ImageType, then creates or reuses one ImageInstance, sizing it and setting
 * it on the lower edge of a reserved zone. Each sheet's report is built in its own StringBuilder,
 * and the caller then searches that text for keys to build its summary counters, so the log
 * wording also carries data between the two methods.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;

namespace RevitAIPlugin.Shared
{
    public static partial class ArchitecturalSheetEngine
    {
        /// <summary>
        /// Writes a headed block of title block measurements to the log; a null log or null
        /// geometry writes nothing. Sheet and title block sizes use up to three decimals, the
        /// usable drawing rectangle up to four, and the detection flag is written as yes or no.
        /// </summary>
        private static void AppendTitleBlockGeometry(StringBuilder log, TitleBlockGeometry geo)
        {
            if (log == null || geo == null)
            {
                return;
            }

            log.AppendLine();
            log.AppendLine("TITLE BLOCK GEOMETRY");
            log.AppendLine("--------------------");
            log.AppendLine("sheetWidthMm=" + geo.SheetWidthMm.ToString("0.###"));
            log.AppendLine("sheetHeightMm=" + geo.SheetHeightMm.ToString("0.###"));
            log.AppendLine("titleBlockBBoxMin=" + FormatPointMm(geo.TitleBlockBBoxMin));
            log.AppendLine("titleBlockBBoxMax=" + FormatPointMm(geo.TitleBlockBBoxMax));
            log.AppendLine("titleBlockWidthMm=" + geo.TitleBlockWidthMm.ToString("0.###"));
            log.AppendLine("titleBlockHeightMm=" + geo.TitleBlockHeightMm.ToString("0.###"));
            log.AppendLine("detectedPlacement=" + geo.DetectedPlacement);
            // The usable rectangle is written from its raw MinX, MinY, MaxX and MaxY values as a
            // min corner, an arrow, then a max corner, for example 0.1,0.05 -> 2.6,1.7.
            log.AppendLine("usableDrawingBBox=" + geo.UsableDrawing.MinX.ToString("0.####") + "," + geo.UsableDrawing.MinY.ToString("0.####")
                + " -> " + geo.UsableDrawing.MaxX.ToString("0.####") + "," + geo.UsableDrawing.MaxY.ToString("0.####"));
            log.AppendLine("detectionSucceeded=" + (geo.DetectionSucceeded ? "yes" : "no"));
            log.AppendLine("method=" + geo.Method);
        }

        /// <summary>
        /// Writes all three coordinates as X,Y,Z with up to four decimals each, so (1.5, 0.25, 0)
        /// gives 1.5,0.25,0. A null point gives n/a, so the calling log line is still written.
        /// </summary>
        private static string FormatPointMm(XYZ p)
        {
            if (p == null)
            {
                return "n/a";
            }

            return p.X.ToString("0.####") + "," + p.Y.ToString("0.####") + "," + p.Z.ToString("0.####");
        }

        /// <summary>
        /// Returns the first existing candidate image file, or null when none of the candidate
        /// paths exists in any library root.
        /// </summary>
        public static string TryFindBrandingAssetPath()
        {
            // BrandingFileName is tried first, then two alternate spellings, inside each folder of
            // each root.
            string[] names = { BrandingFileName, "GALROLIA.png", "GalroLia.png" };
            // Roots are searched in the order returned. Within a root, each name is checked in
            // BrandingFolder and then in a Logo folder before the next name is tried. So root A's
            // Logo folder holding the first name wins over root A's BrandingFolder holding the
            // second name, and any hit in an earlier root wins over every later root.
            List<string> roots = PluginLibraryManager.GetLibrarySearchRoots();
            for (int i = 0; i < roots.Count; i++)
            {
                for (int j = 0; j < names.Length; j++)
                {
                    string brandingPath = Path.Combine(roots[i], BrandingFolder, names[j]);
                    if (File.Exists(brandingPath))
                    {
                        return brandingPath;
                    }

                    string logoPath = Path.Combine(roots[i], "Logo", names[j]);
                    if (File.Exists(logoPath))
                    {
                        return logoPath;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Reports the family and type names of the title block placed on the sheet. Both outputs
        /// start empty, so callers get empty strings on any false return.
        /// </summary>
        public static bool TryGetSheetTitleBlockIdentity(Document doc, ViewSheet sheet, out string familyName, out string typeName)
        {
            familyName = "";
            typeName = "";
            if (doc == null || sheet == null)
            {
                return false;
            }

            // Collecting with the sheet id limits the search to elements in that sheet view. When
            // a sheet carries several title blocks, only the first one the collector returns is
            // used.
            FamilyInstance tb = new FilteredElementCollector(doc, sheet.Id)
                .OfCategory(BuiltInCategory.OST_TitleBlocks)
                .WhereElementIsNotElementType()
                .Cast<FamilyInstance>()
                .FirstOrDefault();
            if (tb == null || tb.Symbol == null)
            {
                return false;
            }

            familyName = tb.Symbol.Family != null ? tb.Symbol.Family.Name : "";
            typeName = tb.Symbol.Name ?? "";
            // A true return requires a non-empty family name; the type name can still be empty.
            return !string.IsNullOrEmpty(familyName);
        }

        /// <summary>
        /// Brands one sheet and appends a report to log, which may be null. The method changes the
        /// document, so it must run inside an open transaction, as BrandGalroLiaPackageSheets
        /// provides. Keys such as Result=, BrandingSkipped=, LogoCreated= and ActualWidthMm= are
        /// parsed as text by that caller.
        /// </summary>
        public static void PlaceGalroLiaLogoOnSheet(Document doc, ViewSheet sheet, TitleBlockGeometry tbGeo, StringBuilder log)
        {
            if (doc == null || sheet == null)
            {
                return;
            }

            string famNameProbe = "";
            string typeNameProbe = "";
            // When a title block is found and its resolved mode does not expect a loose logo
            // image, the method ends before the policy check. When no title block with a family
            // name is found, the mode check is skipped and processing continues.
            if (TryGetSheetTitleBlockIdentity(doc, sheet, out famNameProbe, out typeNameProbe))
            {
                GalroLiaSheetBrandingMode mode = GalroLiaSheetBrandingModeResolver.ResolveForTitleBlock(famNameProbe, typeNameProbe);
                if (!GalroLiaSheetBrandingModeResolver.ExpectsLooseLogoImage(mode))
                {
                    if (log != null)
                    {
                        log.AppendLine();
                        log.AppendLine("GALROLIA BRANDING");
                        log.AppendLine("-------------------");
                        log.AppendLine("BrandingMode=" + mode);
                        log.AppendLine("TitleBlockFamily=" + famNameProbe);
                        log.AppendLine("TitleBlockType=" + typeNameProbe);
                        log.AppendLine("IntegratedTitleBlock=yes");
                        log.AppendLine("LooseLogoSkipped=yes");
                        log.AppendLine("BrandingSkipped=yes");
                        log.AppendLine("Result=BrandingSkipped");
                        log.AppendLine("sheetId=" + GalroLiaElementIdCompat.GetValue(sheet.Id));
                    }

                    return;
                }
            }

            // The policy check comes after the integrated-title-block check, so a disabled policy
            // appears in the log only for sheets that would otherwise get a loose image.
            if (!GalroLiaBrandingPolicy.ShowBranding)
            {
                if (log != null)
                {
                    log.AppendLine();
                    log.AppendLine("GALROLIA BRANDING");
                    log.AppendLine("-------------------");
                    log.AppendLine("ShowBranding=no");
                    log.AppendLine("skippedByPolicy=yes");
                    log.AppendLine("BrandingSkipped=yes");
                    log.AppendLine("Result=BrandingSkipped");
                    log.AppendLine("sheetId=" + GalroLiaElementIdCompat.GetValue(sheet.Id));
                }

                return;
            }

            // The file is looked up before any change to the document, so a missing file leaves
            // the sheet as it was, including any logo instance it already has.
            string assetPath = TryFindBrandingAssetPath();
            if (log != null)
            {
                log.AppendLine();
                log.AppendLine("GALROLIA BRANDING");
                log.AppendLine("-------------------");
                log.AppendLine("RequestedLogo=" + BrandingFileName);
                log.AppendLine("ResolvedLogoPath=" + assetPath);
                log.AppendLine("Exists=" + (!string.IsNullOrEmpty(assetPath) && File.Exists(assetPath) ? "yes" : "no"));
                log.AppendLine("Source=DLL-relative library");
                log.AppendLine("LogoMandatory=" + (GalroLiaBrandingPolicy.LogoMandatory ? "yes" : "no"));
                log.AppendLine("CanRemoveBranding=" + (GalroLiaBrandingPolicy.CanRemoveBranding ? "yes" : "no"));
            }

            if (string.IsNullOrEmpty(assetPath))
            {
                if (log != null)
                {
                    log.AppendLine("brandingAssetMissing=yes");
                    log.AppendLine("sheetId=" + GalroLiaElementIdCompat.GetValue(sheet.Id));
                }

                return;
            }

            // An image type already in the document is reused. The file is imported as a new type
            // only when no such type is found.
            ElementId imageTypeId = FindBrandingImageTypeId(doc);
            bool newlyImportedType = false;
            if (imageTypeId == null || imageTypeId == ElementId.InvalidElementId)
            {
                try
                {
                    // The false argument selects an absolute path, and ImageTypeSource.Import
                    // stores the image inside the document instead of linking to the file.
                    ImageTypeOptions opts = new ImageTypeOptions(assetPath, false, ImageTypeSource.Import);
                    ImageType created = ImageType.Create(doc, opts);
                    if (created != null)
                    {
                        // Renaming may fail. The failure is ignored, so the type keeps its
                        // imported name while its id is still used.
                        try
                        {
                            created.Name = BrandingImageTypeName;
                        }
                        catch
                        {
                        }

                        imageTypeId = created.Id;
                        newlyImportedType = true;
                    }
                }
                catch (Exception ex)
                {
                    if (log != null)
                    {
                        log.AppendLine("brandingImportFailed=" + ex.Message);
                        log.AppendLine("assetPath=" + assetPath);
                    }

                    return;
                }
            }

            // Looking for an instance already on the sheet lets reruns reuse it instead of adding
            // a second logo.
            ImageInstance existingInst = FindGalroLiaBrandingInstance(doc, sheet, imageTypeId);
            bool existingLogoFound = existingInst != null;
            bool recreated = false;
            bool hiddenCorrected = false;
            bool pinnedBefore = false;
            bool pinnedAfter = false;

            ImageInstance inst = existingInst;
            if (inst != null)
            {
                try
                {
                    // The pinned state before changes is only reported. Reading it is guarded, so
                    // a failed read leaves it false.
                    pinnedBefore = inst.Pinned;
                }
                catch
                {
                }

                try
                {
                    // An instance whose bounding box in the sheet is missing, or whose width or
                    // height is under 1e-9 ft, is deleted. A fresh instance is then created
                    // further down, and for reporting the sheet counts as having had no existing
                    // logo.
                    BoundingBoxXYZ bb = inst.get_BoundingBox(sheet);
                    if (bb == null || Math.Abs(bb.Max.X - bb.Min.X) < 1e-9 || Math.Abs(bb.Max.Y - bb.Min.Y) < 1e-9)
                    {
                        doc.Delete(inst.Id);
                        inst = null;
                        recreated = true;
                        existingLogoFound = false;
                    }
                }
                catch
                {
                }
            }

            SheetRectFt zoneResult;
            // Placement needs a reserved zone at least 98% of MinimumLogoWidthMm wide. The 2%
            // slack lets a zone slightly narrower than the minimum pass, and its width is then
            // raised to the minimum below. A failed zone call, a null zone or a narrower zone all
            // lead to the skip branch.
            if (!TryComputeReservedBrandingZone(
                doc,
                sheet,
                tbGeo,
                null,
                out zoneResult,
                out string tbOrientation,
                out string zoneFail)
                || zoneResult == null
                || zoneResult.Width < MmToFt(MinimumLogoWidthMm) * 0.98)
            {
                // With no usable zone, any existing logo is removed so that no misplaced image
                // stays on the sheet. It is unpinned first, and a failure in either step is
                // ignored.
                if (inst != null)
                {
                    try
                    {
                        if (inst.Pinned)
                        {
                            inst.Pinned = false;
                        }
                    }
                    catch
                    {
                    }

                    try
                    {
                        doc.Delete(inst.Id);
                    }
                    catch
                    {
                    }

                    inst = null;
                }

                if (log != null)
                {
                    log.AppendLine("GALROLIA TITLE-BLOCK BRANDING");
                    log.AppendLine("-------------------------------");
                    log.AppendLine("Sheet=" + sheet.SheetNumber + " / " + sheet.Name);
                    log.AppendLine("TitleBlockOrientation=" + tbOrientation);
                    log.AppendLine("PreferredWidthMm=120");
                    log.AppendLine("MinimumWidthMm=100");
                    log.AppendLine("BrandingSkipped=yes");
                    // zoneFail gives the reason; when it is empty, an unsupported title block
                    // orientation is reported.
                    log.AppendLine("Reason=" + (string.IsNullOrEmpty(zoneFail) ? "UnsupportedTitleBlockOrientation" : zoneFail));
                    log.AppendLine("Result=BrandingSkipped");
                }

                return;
            }

            // The zone width is converted from feet to millimetres and clamped. A zone wider than
            // PreferredLogoWidthMm plus 0.1 mm gives exactly the preferred width. A zone that
            // passed only thanks to the 2% slack is raised to MinimumLogoWidthMm. A width between
            // the two limits is kept as it is.
            double widthMm = zoneResult.Width * MmPerFoot;
            if (widthMm > PreferredLogoWidthMm + 0.1)
            {
                widthMm = PreferredLogoWidthMm;
            }

            if (widthMm < MinimumLogoWidthMm)
            {
                widthMm = MinimumLogoWidthMm;
            }

            double widthFt = MmToFt(widthMm);
            double aspect = LogoAspectHeightOverWidth;
            // This height is only an estimate from the aspect constant. It is replaced by the
            // instance's real height once the width has been applied.
            double heightFt = widthFt * aspect;

            // The zone centre serves only as the creation point; the final centre is computed once
            // the height is known.
            XYZ center = zoneResult.Centre;
            string placementMode = "ReservedZone:" + tbOrientation;

            if (inst == null)
            {
                try
                {
                    // A new instance is created centred on the zone centre. If creation fails,
                    // only the failure is logged and the method returns.
                    ImagePlacementOptions placement = new ImagePlacementOptions(center, BoxPlacement.Center);
                    inst = ImageInstance.Create(doc, sheet, imageTypeId, placement);
                }
                catch (Exception ex)
                {
                    if (log != null)
                    {
                        log.AppendLine("brandingPlaceFailed=" + ex.Message);
                    }

                    return;
                }
            }

            // The instance is unpinned before it is resized and moved, and pinned again near the
            // end. This lets reruns adjust an instance that an earlier run pinned.
            try
            {
                if (inst.Pinned)
                {
                    inst.Pinned = false;
                }
            }
            catch
            {
            }

            try
            {
                // Locking proportions before setting Width makes the height follow the image's own
                // aspect. The resulting height is read back; a near-zero value or a failed read
                // falls back to the width times LogoAspectHeightOverWidth.
                inst.LockProportions = true;
                inst.Width = widthFt;
                heightFt = inst.Height;
                if (heightFt < 1e-9)
                {
                    heightFt = widthFt * aspect;
                }
            }
            catch
            {
                heightFt = widthFt * aspect;
            }

            // The logo is centred horizontally in the zone, with its bottom edge on the zone's
            // lower edge. For example, MinY 0.10 ft and height 0.20 ft give a centre Y of 0.20 ft.
            // Z is 0 because positions on the sheet are planar.
            center = new XYZ(zoneResult.Centre.X, zoneResult.MinY + heightFt * 0.5, 0);
            // placed only records that SetLocation returned without an exception; it is logged as
            // repositioned.
            bool placed = false;
            try
            {
                inst.SetLocation(center, BoxPlacement.Center);
                placed = true;
            }
            catch
            {
            }

            try
            {
                // Regenerating here lets the hidden-state check and the bounding box read below
                // see the new size and position.
                doc.Regenerate();
            }
            catch
            {
            }

            try
            {
                // A logo hidden in the sheet view is unhidden, and the correction is recorded so
                // the caller can count it.
                if (inst.IsHidden(sheet))
                {
                    ICollection<ElementId> idsUn = new List<ElementId> { inst.Id };
                    sheet.UnhideElements(idsUn);
                    hiddenCorrected = true;
                }
            }
            catch
            {
            }

            try
            {
                // pinnedAfter is read back after pinning rather than assumed, because being pinned
                // is one of the validation conditions. If pinning throws, the current state is
                // still read.
                inst.Pinned = true;
                pinnedAfter = inst.Pinned;
            }
            catch
            {
                try
                {
                    pinnedAfter = inst.Pinned;
                }
                catch
                {
                }
            }

            try
            {
                // A second regeneration makes the bounding box read below reflect every change
                // made above, including the unhide.
                doc.Regenerate();
            }
            catch
            {
            }

            string ownerTag;
            // The instance is registered as a BrandingLogo output and tagged with
            // BrandingOwnershipComment. CountBrandingImageInstancesOnSheet recognises a logo by
            // either of these marks, or by its type.
            GalroLiaOutputRegistry.TryRegister(
                doc,
                inst,
                "BrandingLogo",
                "SheetAI",
                out ownerTag);
            TrySetElementComment(inst, BrandingOwnershipComment);

            // sheet.Outline gives the sheet's extent as a UV box. The logo's box must lie inside
            // it, within a 2 mm tolerance converted to feet, for insideSheet to be true.
            BoundingBoxUV finalBbox = sheet.Outline;
            BoundingBoxXYZ instBbox = null;
            try
            {
                instBbox = inst.get_BoundingBox(sheet);
            }
            catch
            {
            }

            bool insideSheet = IsPointInsideBoundingBoxXYUV(instBbox, finalBbox, MmToFt(2.0));
            // The reported size and centre start from the requested values. When the measured
            // bounding box is available, it replaces them: a box 0.4 ft wide gives an actual width
            // of 0.4 times MmPerFoot.
            double actualW = widthMm;
            double actualH = widthMm * LogoAspectHeightOverWidth;
            double centreXMm = center.X * MmPerFoot;
            double centreYMm = center.Y * MmPerFoot;
            if (instBbox != null)
            {
                actualW = Math.Abs(instBbox.Max.X - instBbox.Min.X) * MmPerFoot;
                actualH = Math.Abs(instBbox.Max.Y - instBbox.Min.Y) * MmPerFoot;
                centreXMm = ((instBbox.Min.X + instBbox.Max.X) * 0.5) * MmPerFoot;
                centreYMm = ((instBbox.Min.Y + instBbox.Max.Y) * 0.5) * MmPerFoot;
            }

            // The measured width passes only between 95 and 139 mm inclusive, so 121.9 mm passes
            // and 140 mm fails.
            bool widthOk = actualW >= 95.0 && actualW <= 139.0;
            bool hiddenFinal = false;
            try
            {
                hiddenFinal = inst.IsHidden(sheet);
            }
            catch
            {
            }

            // Validation needs all of these: a measured box, the box inside the sheet, an accepted
            // width, the logo visible and the logo pinned. If any one fails, the report says
            // ValidationFailed, but the logo stays in the document.
            bool validated = inst != null && instBbox != null && insideSheet && widthOk && !hiddenFinal && pinnedAfter;

            if (log != null)
            {
                log.AppendLine("GALROLIA TITLE-BLOCK BRANDING");
                log.AppendLine("-------------------------------");
                log.AppendLine("Sheet=" + sheet.SheetNumber + " / " + sheet.Name);
                log.AppendLine("TitleBlockOrientation=" + tbOrientation);
                log.AppendLine("PlacementMode=" + placementMode);
                log.AppendLine("ReservedZoneMm=" + (zoneResult.MinX * MmPerFoot).ToString("0.#") + "," + (zoneResult.MinY * MmPerFoot).ToString("0.#")
                    + " -> " + (zoneResult.MaxX * MmPerFoot).ToString("0.#") + "," + (zoneResult.MaxY * MmPerFoot).ToString("0.#"));
                log.AppendLine("PreferredWidthMm=120");
                log.AppendLine("MinimumWidthMm=100");
                log.AppendLine("ActualWidthMm=" + actualW.ToString("0.#"));
                log.AppendLine("ActualHeightMm=" + actualH.ToString("0.#"));
                log.AppendLine("LogoCenterXmm=" + centreXMm.ToString("0.#"));
                log.AppendLine("LogoCenterYmm=" + centreYMm.ToString("0.#"));
                log.AppendLine("LogoInstanceId=" + GalroLiaElementIdCompat.GetValue(inst.Id));
                log.AppendLine("ExistingLogoFound=" + (existingLogoFound ? "yes" : "no"));
                // LogoCreated is yes when no reusable instance was found or the one found was
                // deleted as broken; LogoReused is its exact opposite.
                log.AppendLine("LogoCreated=" + ((!existingLogoFound || recreated) ? "yes" : "no"));
                log.AppendLine("LogoReused=" + (existingLogoFound && !recreated ? "yes" : "no"));
                log.AppendLine("PinnedBefore=" + (pinnedBefore ? "yes" : "no"));
                log.AppendLine("PinnedAfter=" + (pinnedAfter ? "yes" : "no"));
                log.AppendLine("InsideSheetBounds=" + (insideSheet ? "yes" : "no"));
                log.AppendLine("LogoWidthValidated=" + (widthOk ? "yes" : "no"));
                log.AppendLine("LogoPlacementValidated=" + (validated ? "yes" : "no"));
                log.AppendLine("LogoBBoxInsideSheet=" + (insideSheet ? "yes" : "no"));
                log.AppendLine("BrandingSkipped=no");
                log.AppendLine("repositioned=" + (placed ? "yes" : "no"));
                log.AppendLine("hiddenCorrected=" + (hiddenCorrected ? "yes" : "no"));
                log.AppendLine("importedNewType=" + (newlyImportedType ? "yes" : "no"));
                log.AppendLine("Result=" + (validated ? "Succeeded" : "ValidationFailed"));
            }
        }

        /// <summary>
        /// Counts the branding images on a sheet, in three exclusive checks, so each image counts
        /// at most once. An image counts if its type id matches the branding image type. Otherwise
        /// it counts if the output registry marks it as owned. Otherwise it counts if its instance
        /// comment equals BrandingOwnershipComment, ignoring case. A null document or sheet gives
        /// 0.
        /// </summary>
        private static int CountBrandingImageInstancesOnSheet(Document doc, ViewSheet sheet)
        {
            if (doc == null || sheet == null)
            {
                return 0;
            }

            ElementId preferred = FindBrandingImageTypeId(doc);
            int count = 0;
            IList<Element> imgs = new FilteredElementCollector(doc, sheet.Id).OfClass(typeof(ImageInstance)).ToElements();
            for (int i = 0; i < imgs.Count; i++)
            {
                ImageInstance inst = imgs[i] as ImageInstance;
                if (inst == null)
                {
                    continue;
                }

                // Type ids are compared by numeric value. A missing or invalid branding type sends
                // every image straight to the other checks.
                if (preferred != null && preferred != ElementId.InvalidElementId
                    && GalroLiaElementIdCompat.GetValue(inst.GetTypeId()) == GalroLiaElementIdCompat.GetValue(preferred))
                {
                    count++;
                }
                else if (GalroLiaOutputRegistry.IsGalroLiaOwned(inst))
                {
                    count++;
                }
                else
                {
                    // A failed comment read leaves that image uncounted instead of ending the
                    // count.
                    try
                    {
                        Parameter p = inst.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                        if (p != null
                            && string.Equals(p.AsString(), BrandingOwnershipComment, StringComparison.OrdinalIgnoreCase))
                        {
                            count++;
                        }
                    }
                    catch
                    {
                    }
                }
            }

            return count;
        }

        /// <summary>
        /// Returns the sheets, other than templates, whose name starts with one of the package
        /// sheet names or whose number starts with one of the current or legacy number prefixes.
        /// Matching ignores case, and the list keeps the collector's order. A null document gives
        /// an empty list.
        /// </summary>
        private static List<ViewSheet> GetGalroLiaPackageSheetsForBranding(Document doc)
        {
            List<ViewSheet> list = new List<ViewSheet>();
            if (doc == null)
            {
                return list;
            }

            string[] namePrefixes =
            {
                SheetNameSitePlan,
                SheetNameFloorPlans,
                SheetNameElevations,
                SheetNameSections,
                SheetNameDoorPresentation,
                SheetNameWindowPresentation,
                SheetNameCwPresentation,
                SheetNameCwPresentationLegacy,
                SheetNameOpeningsPresentation
            };
            string[] numberPrefixes =
            {
                SheetNumberPrefixSite,
                SheetNumberPrefixFloor,
                SheetNumberPrefixElev,
                SheetNumberPrefixSect,
                SheetNumberPrefixDoor,
                SheetNumberPrefixWindow,
                SheetNumberPrefixCw,
                SheetNumberPrefixOpenings,
                LegacySheetNumberPrefixSite,
                LegacySheetNumberPrefixFloor,
                LegacySheetNumberPrefixElev,
                LegacySheetNumberPrefixSect,
                LegacySheetNumberPrefixCw,
                LegacySheetNumberPrefixDoor,
                LegacySheetNumberPrefixWindow
            };

            HashSet<long> added = new HashSet<long>();
            IList<Element> sheets = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).ToElements();
            for (int i = 0; i < sheets.Count; i++)
            {
                ViewSheet vs = sheets[i] as ViewSheet;
                if (vs == null || vs.IsTemplate)
                {
                    continue;
                }

                string name = vs.Name ?? "";
                string num = vs.SheetNumber ?? "";
                bool match = false;
                for (int n = 0; n < namePrefixes.Length; n++)
                {
                    if (name.StartsWith(namePrefixes[n], StringComparison.OrdinalIgnoreCase))
                    {
                        match = true;
                        break;
                    }
                }

                // Number prefixes are tested only when no name prefix matched; a match of either
                // kind on its own includes the sheet.
                if (!match)
                {
                    for (int s = 0; s < numberPrefixes.Length; s++)
                    {
                        if (num.StartsWith(numberPrefixes[s], StringComparison.OrdinalIgnoreCase))
                        {
                            match = true;
                            break;
                        }
                    }
                }

                // HashSet.Add returns false for an id value already seen, so each sheet is listed
                // once.
                if (!match || !added.Add(GalroLiaElementIdCompat.GetValue(vs.Id)))
                {
                    continue;
                }

                list.Add(vs);
            }

            return list;
        }

        /// <summary>
        /// Writes text into the element's Comments parameter when the parameter exists and is
        /// writable. A null element, empty text or any failure leaves the element unchanged and
        /// raises no error.
        /// </summary>
        private static void TrySetElementComment(Element e, string text)
        {
            if (e == null || string.IsNullOrEmpty(text))
            {
                return;
            }

            try
            {
                Parameter p = e.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                if (p != null && !p.IsReadOnly)
                {
                    p.Set(text);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Adds / repositions the GALROLIA logo on every GALROLIA package sheet (after title block is applied).
        /// Safe to run multiple times (one instance per sheet; pins; reapplies width/center).
        /// </summary>
        public static string BrandGalroLiaPackageSheets(Document doc)
        {
            StringBuilder log = new StringBuilder();
            string requestedName = BrandingFileName;
            string resolved = TryFindBrandingAssetPath();
            string debugOutLogo = null;
            // debugOutLogo is the expected logo path under the DLL-relative library root. It is
            // only checked for existence for the log and does not change which file is used.
            string libRoot = PluginLibraryManager.GetDllRelativeLibraryRoot();
            if (!string.IsNullOrEmpty(libRoot))
            {
                debugOutLogo = Path.Combine(libRoot, BrandingFolder, BrandingFileName);
            }

            log.AppendLine("RequestedLogo=" + requestedName);
            log.AppendLine("ResolvedLogoPath=" + resolved);
            log.AppendLine("SourceLogoExists=" + (!string.IsNullOrEmpty(resolved) && File.Exists(resolved) ? "yes" : "no"));
            log.AppendLine("DebugOutputLogoExists=" + (!string.IsNullOrEmpty(debugOutLogo) && File.Exists(debugOutLogo) ? "yes" : "no"));
            log.AppendLine("ShowBranding=" + (GalroLiaBrandingPolicy.ShowBranding ? "true" : "false"));
            log.AppendLine("CanRemoveBranding=" + (GalroLiaBrandingPolicy.CanRemoveBranding ? "true" : "false"));

            // With branding turned off by policy, no sheets are collected or changed and every
            // counter is reported as zero.
            if (!GalroLiaBrandingPolicy.ShowBranding)
            {
                log.AppendLine("PackageSheetsFound=0");
                log.AppendLine("SheetsBranded=0");
                log.AppendLine("SheetsFailed=0");
                log.AppendLine("Result=SkippedByPolicy");
                return log.ToString();
            }

            // A missing source file is only noted here. Sheets are still processed, and each call
            // to PlaceGalroLiaLogoOnSheet logs the missing asset and returns without placing a
            // logo.
            if (string.IsNullOrEmpty(resolved) || !File.Exists(resolved))
            {
                log.AppendLine("LogoSourceMissing=yes");
            }

            List<ViewSheet> sheets = GetGalroLiaPackageSheetsForBranding(doc);
            log.AppendLine("PackageSheetsFound=" + sheets.Count);

            int branded = 0;
            int failed = 0;
            int duplicatesPrevented = 0;
            int repositionedTotal = 0;
            int recreatedTotal = 0;
            int createdTotal = 0;
            int hiddenFixedSheets = 0;
            int visibleValidatedSheets = 0;
            int brandingSkippedSheets = 0;
            int insideArtboardCount = 0;
            int inReservedZoneCount = 0;
            double lastActualW = 0;
            int sizedSheets = 0;

            // One transaction covers every sheet. An exception on any sheet rolls back the logos
            // already placed on earlier sheets and returns the log with Result=Failed and no
            // summary.
            using (Transaction t = new Transaction(doc, "GalroLia — Sheet Branding"))
            {
                t.Start();
                try
                {
                    for (int i = 0; i < sheets.Count; i++)
                    {
                        ViewSheet vs = sheets[i];
                        if (vs == null)
                        {
                            continue;
                        }

                        // The image type id is looked up again for each sheet, since placement on
                        // an earlier sheet may have imported the type inside this transaction.
                        ElementId imageTypeId = FindBrandingImageTypeId(doc);
                        bool existedBefore = FindGalroLiaBrandingInstance(doc, vs, imageTypeId) != null;
                        StringBuilder sheetLog = new StringBuilder();
                        TitleBlockGeometry tb = DetectTitleBlockGeometry(doc, vs);
                        ElementId tbId = tb != null ? tb.TitleBlockInstanceId : ElementId.InvalidElementId;
                        log.AppendLine("SheetId=" + GalroLiaElementIdCompat.GetValue(vs.Id));
                        log.AppendLine("SheetNumber=" + vs.SheetNumber);
                        log.AppendLine("SheetName=" + vs.Name);
                        log.AppendLine("TitleBlockId=" + (tbId != ElementId.InvalidElementId ? GalroLiaElementIdCompat.GetValue(tbId).ToString() : "0"));
                        log.AppendLine("ExistingGalroLiaLogoFound=" + (existedBefore ? "yes" : "no"));

                        PlaceGalroLiaLogoOnSheet(doc, vs, tb, sheetLog);
                        // Looking up the logo again after placement gives the created and reused
                        // flags directly from the document, independent of the sheet's log text.
                        ImageInstance afterPlace = FindGalroLiaBrandingInstance(doc, vs, FindBrandingImageTypeId(doc));
                        bool created = !existedBefore && afterPlace != null;
                        bool reused = existedBefore && afterPlace != null;
                        // duplicatesPrevented counts the sheets that already had a logo before
                        // placement; the summary also reports it as the number of reused
                        // instances.
                        if (existedBefore)
                        {
                            duplicatesPrevented++;
                        }
                        string slog = sheetLog.ToString();
                        // The summary counters below are derived by searching the per-sheet log
                        // text, so these keys must match what PlaceGalroLiaLogoOnSheet writes,
                        // character for character. Renaming a key there silently zeroes the
                        // matching counter here.
                        if (slog.IndexOf("repositioned=yes", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            repositionedTotal++;
                        }
                        if (slog.IndexOf("recreated=yes", StringComparison.OrdinalIgnoreCase) >= 0
                            || slog.IndexOf("LogoCreated=yes", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            if (slog.IndexOf("LogoCreated=yes", StringComparison.OrdinalIgnoreCase) >= 0 && !existedBefore)
                            {
                                createdTotal++;
                            }

                            if (slog.IndexOf("recreated=yes", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                recreatedTotal++;
                            }
                        }

                        // hiddenCorrected=yes is written only by the full placement report, so
                        // this counts sheets whose logo had to be unhidden.
                        if (slog.IndexOf("hiddenCorrected=yes", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            hiddenFixedSheets++;
                        }

                        // Both keys are written together when placement validates, so each
                        // validated sheet adds one.
                        if (slog.IndexOf("LogoPlacementValidated=yes", StringComparison.OrdinalIgnoreCase) >= 0
                            || slog.IndexOf("Result=Succeeded", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            visibleValidatedSheets++;
                        }

                        // Either skip key counts the sheet as skipped; the integrated-title-block,
                        // policy and zone branches write both keys.
                        if (slog.IndexOf("BrandingSkipped=yes", StringComparison.OrdinalIgnoreCase) >= 0
                            || slog.IndexOf("Result=BrandingSkipped", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            brandingSkippedSheets++;
                        }

                        if (slog.IndexOf("InsideSheetBounds=yes", StringComparison.OrdinalIgnoreCase) >= 0
                            || slog.IndexOf("LogoBBoxInsideSheet=yes", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            insideArtboardCount++;
                        }

                        // BrandingSkipped=no is written only by the full placement report, so this
                        // counts the sheets that got as far as placement in a reserved zone.
                        if (slog.IndexOf("BrandingSkipped=no", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            inReservedZoneCount++;
                        }

                        // Only the first ActualWidthMm value in the sheet log is parsed, by taking
                        // the run of digits, dots and commas after the key. Commas become dots, so
                        // a width written with a comma separator, such as 121,9, parses as 121.9
                        // under the invariant culture. Values of 1.0 or less are ignored, and
                        // lastActualW ends up holding the last sheet's parsed width.
                        int wIdx = slog.IndexOf("ActualWidthMm=", StringComparison.OrdinalIgnoreCase);
                        if (wIdx >= 0)
                        {
                            int start = wIdx + "ActualWidthMm=".Length;
                            int end = start;
                            while (end < slog.Length && (char.IsDigit(slog[end]) || slog[end] == '.' || slog[end] == ','))
                            {
                                end++;
                            }

                            string widthText = slog.Substring(start, end - start).Replace(',', '.');
                            if (double.TryParse(widthText, NumberStyles.Float, CultureInfo.InvariantCulture, out double wv) && wv > 1.0)
                            {
                                lastActualW = wv;
                                sizedSheets++;
                            }
                        }

                        log.AppendLine("LogoCreated=" + (created ? "yes" : "no"));
                        log.AppendLine("LogoReused=" + (reused ? "yes" : "no"));
                        log.AppendLine("LogoInstanceId=" + (afterPlace != null ? GalroLiaElementIdCompat.GetValue(afterPlace.Id).ToString() : "0"));

                        // A sheet with no logo afterwards counts as failed only if its log reports
                        // no skip. Skipped sheets count toward neither branded nor failed.
                        if (afterPlace == null)
                        {
                            bool sheetSkipped = slog.IndexOf("BrandingSkipped=yes", StringComparison.OrdinalIgnoreCase) >= 0
                                || slog.IndexOf("Result=BrandingSkipped", StringComparison.OrdinalIgnoreCase) >= 0;
                            if (!sheetSkipped)
                            {
                                failed++;
                            }
                        }
                        else
                        {
                            branded++;
                        }

                        if (sheetLog.Length > 0)
                        {
                            // The sheet's detailed report follows its header lines in the combined
                            // log.
                            log.Append(sheetLog.ToString());
                        }
                    }

                    t.Commit();
                }
                catch (Exception ex)
                {
                    if (t.GetStatus() == TransactionStatus.Started)
                    {
                        t.RollBack();
                    }

                    log.AppendLine("Result=Failed");
                    log.AppendLine("FailureReason=" + ex.Message);
                    return log.ToString();
                }
            }

            if (sizedSheets == 0 && branded > 0)
            {
                lastActualW = PreferredLogoWidthMm;
            }

            log.AppendLine("SheetsBranded=" + branded);
            log.AppendLine("SheetsFailed=" + failed);
            log.AppendLine("DuplicateLogosPrevented=" + duplicatesPrevented);
            log.AppendLine();
            log.AppendLine("GALROLIA BRANDING VISIBILITY SUMMARY");
            log.AppendLine("--------------------------------------");
            log.AppendLine("PackageSheetsFound=" + sheets.Count);
            log.AppendLine("LogoInstancesFound=" + branded);
            log.AppendLine("LogoInstancesReused=" + duplicatesPrevented);
            log.AppendLine("LogoInstancesCreated=" + createdTotal);
            log.AppendLine("LogoInstancesRepositioned=" + repositionedTotal);
            log.AppendLine("LogoInstancesRecreated=" + recreatedTotal);
            log.AppendLine("LogosInsideSheetBounds=" + insideArtboardCount);
            log.AppendLine("LogosInReservedBrandingZone=" + inReservedZoneCount);
            log.AppendLine("LogosHiddenCorrected=" + hiddenFixedSheets);
            log.AppendLine("LogoPlacementValidatedCount=" + visibleValidatedSheets);
            log.AppendLine("BrandingSkippedCount=" + brandingSkippedSheets);
            log.AppendLine("SheetsWithVisibleLogoExpected=" + visibleValidatedSheets);
            // Sheets that were neither validated nor skipped count as failing validation, with a
            // floor of zero. For example, 5 sheets with 3 validated and 1 skipped give 1.
            log.AppendLine("SheetsFailedValidation=" + Math.Max(0, sheets.Count - visibleValidatedSheets - brandingSkippedSheets));
            log.AppendLine("CurrentLogoWidthMm=" + (sizedSheets > 0 ? lastActualW.ToString("0.#") : "120"));
            // Succeeded needs at least one sheet, with every found sheet either validated or
            // skipped. Otherwise any validated or skipped sheet gives Partial, and none gives
            // Failed. Zero package sheets therefore also give Failed.
            log.AppendLine("Result=" + ((visibleValidatedSheets + brandingSkippedSheets) == sheets.Count && sheets.Count > 0 ? "Succeeded" : (visibleValidatedSheets > 0 || brandingSkippedSheets > 0 ? "Partial" : "Failed")));
            return log.ToString();
        }
    }
}
