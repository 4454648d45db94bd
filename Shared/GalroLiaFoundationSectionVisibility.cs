/*
 * Hides or keeps foundation elements in section views, based on whether each section plane
 * physically cuts the wall they belong to, and writes a text audit of every decision.
 * ApplyToSelectedSections first collects foundation systems. Each system is a tagged foundation
 * wall, the ordinary wall coincident with it, and its footing. It then processes every section
 * inside one transaction. In each section, cut systems are unhidden and the others are hidden.
 * Systems preserved with a visible footing are stored in a static dictionary keyed by section view
 * id. That handoff is cleared at the start of every pass, so it must be read after
 * ApplyToSelectedSections and before the next call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;

namespace RevitAIPlugin.Shared
{
    public static class GalroLiaFoundationSectionVisibility
    {
        // ── Preserve handoff ─
        private static readonly Dictionary<long, List<PreservedCutFoundationRecord>> PreservedCutSystemsBySectionId =
            new Dictionary<long, List<PreservedCutFoundationRecord>>();

        public static void ClearPreservedCutHandoff()
        {
            PreservedCutSystemsBySectionId.Clear();
        }

        /// <summary>
        /// Systems that stayed Preserve for this section during the last
        /// <see cref="ApplyToSelectedSections"/> pass.
        /// </summary>
        public static IList<PreservedCutFoundationRecord> GetPreservedCutSystemsForSection(long sectionViewId)
        {
            List<PreservedCutFoundationRecord> list;
            // Returns the stored list itself, not a copy. An unknown id gets a new empty list that
            // is not stored.
            if (PreservedCutSystemsBySectionId.TryGetValue(sectionViewId, out list) && list != null)
                return list;
            return new List<PreservedCutFoundationRecord>();
        }

        public static bool HasPreservedCutHandoffForSection(long sectionViewId)
        {
            return PreservedCutSystemsBySectionId.ContainsKey(sectionViewId);
        }

        /// <summary>
        /// One foundation wall with its matched ordinary wall and its footing. WallFoundationId is
        /// 0 when no footing was found. SourceWallId falls back to the foundation wall's own id
        /// when no coincident wall exists, and SourceWall is then null.
        /// </summary>
        public sealed class FoundationSystem
        {
            public long SourceWallId;
            public long FoundationWallId;
            public long WallFoundationId;
            public Wall SourceWall;
            public Wall FoundationWall;
            public WallFoundation Footing;
        }

        /// <summary>
        /// A system that stayed Preserve for a given section, with its footing
        /// visible afterwards.
        /// </summary>
        public sealed class PreservedCutFoundationRecord
        {
            public long SectionViewId;
            public long SourceWallId;
            public long FoundationWallId;
            public long WallFoundationId;
            public bool SourceWallPhysicallyCut;
            public bool FootingVisibleAfter;
            public string Action = "";
        }

        /// <summary>
        /// Returns the audit text. A null document or an empty section list gives a minimal passing
        /// audit without opening a transaction, and null entries in the list are skipped. Any
        /// exception while processing rolls back the hide/unhide changes for all sections and
        /// appends the message with passed=no.
        /// </summary>
        public static string ApplyToSelectedSections(Document doc, IList<ViewSection> sections)
        {
            // Cleared before the early return as well, so even an empty call removes the previous
            // pass's handoff.
            ClearPreservedCutHandoff();

            StringBuilder audit = new StringBuilder();
            if (doc == null || sections == null || sections.Count == 0)
            {
                audit.AppendLine("SECTION FOUNDATION CUT AUDIT");
                audit.AppendLine("----------------------------");
                audit.AppendLine("GalroLiaFoundationSystems=0");
                audit.AppendLine("passed=yes");
                return audit.ToString();
            }

            // Collected once and shared by all sections, since collecting only reads the model.
            var systems = CollectGalroLiaFoundationSystems(doc);
            int userElementsTouched = 0;

            using (Transaction tx = new Transaction(doc, "GalroLia Foundation Section Visibility"))
            {
                tx.Start();
                try
                {
                    for (int i = 0; i < sections.Count; i++)
                    {
                        ViewSection section = sections[i];
                        if (section == null)
                            continue;

                        ProcessSectionView(doc, section, systems, audit, ref userElementsTouched);
                    }

                    tx.Commit();
                }
                catch (Exception ex)
                {
                    // Rollback errors are swallowed so the audit still reports the original
                    // exception.
                    try { tx.RollBack(); } catch { }
                    audit.AppendLine("TransactionFailed=" + ex.Message);
                    audit.AppendLine("passed=no");
                    return audit.ToString();
                }
            }

            return audit.ToString();
        }

        /// <summary>
        /// Appends one audit block per section to the shared StringBuilder, so a multi-section run
        /// yields consecutive blocks, each with its own FINAL summary.
        /// </summary>
        private static void ProcessSectionView(
            Document doc,
            ViewSection section,
            List<FoundationSystem> systems,
            StringBuilder audit,
            ref int userElementsTouched)
        {
            audit.AppendLine("SECTION FOUNDATION CUT AUDIT");
            audit.AppendLine("----------------------------");
            audit.AppendLine("Section=" + section.Name);
            audit.AppendLine("ViewId=" + GalroLiaElementIdCompat.GetValue(section.Id));
            audit.AppendLine("GalroLiaFoundationSystems=" + systems.Count);

            var preservedRecords = new List<PreservedCutFoundationRecord>();
            // Registered before the loop, so the section has an entry even when no system
            // qualifies. The list is then filled in place.
            PreservedCutSystemsBySectionId[GalroLiaElementIdCompat.GetValue(section.Id)] = preservedRecords;

            int cutSystemCount = 0;
            int backgroundSystemCount = 0;

            for (int i = 0; i < systems.Count; i++)
            {
                FoundationSystem system = systems[i];
                // Falls back to the foundation wall when no coincident ordinary wall was found, so
                // the cut test always has a wall to measure.
                Wall sourceWall = system.SourceWall != null ? system.SourceWall : system.FoundationWall;

                double pW_ignored, pD_ignored;
                // Only the host wall's centerline decides the cut; footing width plays no part, as
                // the Reason strings record. The two out values feed only the audit.
                bool cut = SectionCutMembership.IsWallPhysicallyCut(section, sourceWall, out pW_ignored, out pD_ignored);

                bool fwBeforeVisible = IsElementVisibleInSection(section, system.FoundationWallId);
                // The short-circuit keeps a missing footing (id 0) from being looked up; it
                // reports as not visible.
                bool footingBeforeVisible = system.WallFoundationId > 0 && IsElementVisibleInSection(section, system.WallFoundationId);

                string action;
                string reason;
                // Cut systems are actively unhidden, so elements hidden in this view earlier
                // become visible again. Uncut systems are hidden instead.
                if (cut)
                {
                    action = "Preserve";
                    reason = "HostWallPhysicallyCutBySection";
                    cutSystemCount++;
                    UnhideIfHidden(section, system.FoundationWallId);
                    if (system.WallFoundationId > 0)
                        UnhideIfHidden(section, system.WallFoundationId);
                }
                else
                {
                    action = "HideBackground";
                    reason = "HostWallNotPhysicallyCut_FootingWidthIgnored";
                    backgroundSystemCount++;
                    HideIfVisible(section, system.FoundationWallId);
                    if (system.WallFoundationId > 0)
                        HideIfVisible(section, system.WallFoundationId);
                }

                bool fwAfterVisible = IsElementVisibleInSection(section, system.FoundationWallId);
                bool footingAfterVisible = system.WallFoundationId > 0 && IsElementVisibleInSection(section, system.WallFoundationId);
                // A system is recorded only when a footing exists and is still visible after the
                // unhide. If unhiding failed silently, the system stays out of the handoff.
                if (cut && string.Equals(action, "Preserve", StringComparison.Ordinal)
                    && footingAfterVisible
                    && system.WallFoundationId > 0)
                {
                    preservedRecords.Add(new PreservedCutFoundationRecord
                    {
                        SectionViewId = GalroLiaElementIdCompat.GetValue(section.Id),
                        SourceWallId = system.SourceWallId,
                        FoundationWallId = system.FoundationWallId,
                        WallFoundationId = system.WallFoundationId,
                        SourceWallPhysicallyCut = true,
                        FootingVisibleAfter = true,
                        Action = action
                    });
                }

                audit.AppendLine("SourceWallId=" + system.SourceWallId);
                audit.AppendLine("FoundationWallId=" + system.FoundationWallId);
                audit.AppendLine("WallFoundationId=" + system.WallFoundationId);
                audit.AppendLine("SourceWallPhysicallyCut=" + (cut ? "yes" : "no"));
                // IsWallPhysicallyCut leaves this at double.MaxValue when it returns before
                // sampling, for example when there is no location curve. Such values print as
                // empty rather than as a huge number.
                audit.AppendLine("WallPlaneMinDistanceMm=" +
                    (pW_ignored >= double.MaxValue * 0.5 ? "" : FeetToMm(pW_ignored).ToString("0.###")));
                // Example: a half width of 0.5 ft with the wall orientation parallel to the view
                // direction gives 0.5 ft, printed as 152.4.
                audit.AppendLine("ProjectedHalfThicknessMm=" + FeetToMm(pD_ignored).ToString("0.###"));
                audit.AppendLine("FoundationWallVisibleBefore=" + (fwBeforeVisible ? "yes" : "no"));
                audit.AppendLine("FootingVisibleBefore=" + (footingBeforeVisible ? "yes" : "no"));
                audit.AppendLine("Action=" + action);
                audit.AppendLine("FoundationWallVisibleAfter=" + (fwAfterVisible ? "yes" : "no"));
                audit.AppendLine("FootingVisibleAfter=" + (footingAfterVisible ? "yes" : "no"));
                audit.AppendLine("Reason=" + reason);
            }

            audit.AppendLine("FINAL:");
            audit.AppendLine("CutFoundationSystems=" + cutSystemCount);
            audit.AppendLine("BackgroundFoundationSystemsHidden=" + backgroundSystemCount);
            audit.AppendLine("UserFoundationElementsTouched=" + userElementsTouched);
            audit.AppendLine("PreservedCutHandoffCount=" + preservedRecords.Count);
            audit.AppendLine("passed=yes");
        }

        /// <summary>
        /// Builds one system per tagged foundation wall, in collector order. A null document gives
        /// an empty list.
        /// </summary>
        public static List<FoundationSystem> CollectGalroLiaFoundationSystems(Document doc)
        {
            List<FoundationSystem> results = new List<FoundationSystem>();
            if (doc == null)
                return results;

            // Foundation walls are recognised only by marker text in the instance Comments
            // parameter.
            List<Wall> allWalls = new FilteredElementCollector(doc)
                .OfClass(typeof(Wall))
                .Cast<Wall>()
                .Where(delegate(Wall w) { return IsGalroLiaFoundationWall(w); })
                .ToList();

            // Maps each host wall id to its first footing; later footings on the same wall are
            // ignored.
            Dictionary<long, WallFoundation> footingByWallId = new Dictionary<long, WallFoundation>();
            foreach (WallFoundation f in new FilteredElementCollector(doc)
                .OfClass(typeof(WallFoundation))
                .Cast<WallFoundation>())
            {
                if (f == null)
                    continue;
                // An untagged footing counts only when its host is one of the tagged foundation
                // walls. Tagged footings are kept whatever their host, but below only footings on
                // foundation walls are ever looked up.
                if (!IsGalroLiaFoundationFooting(f))
                {
                    long hostId = 0;
                    try { hostId = GalroLiaElementIdCompat.GetValue(f.WallId); } catch { }
                    bool hostIsFoundationWall = false;
                    for (int i = 0; i < allWalls.Count; i++)
                    {
                        if (GalroLiaElementIdCompat.GetValue(allWalls[i].Id) == hostId)
                        {
                            hostIsFoundationWall = true;
                            break;
                        }
                    }
                    if (!hostIsFoundationWall)
                        continue;
                }
                long wallHostId = 0;
                try { wallHostId = GalroLiaElementIdCompat.GetValue(f.WallId); } catch { }
                // A footing whose host id cannot be read stays 0 and is dropped, since 0 never
                // matches a wall.
                if (wallHostId == 0)
                    continue;
                if (!footingByWallId.ContainsKey(wallHostId))
                    footingByWallId[wallHostId] = f;
            }

            HashSet<long> usedSourceWallIds = new HashSet<long>();
            for (int i = 0; i < allWalls.Count; i++)
            {
                Wall fw = allWalls[i];
                if (fw == null)
                    continue;
                long fwId = GalroLiaElementIdCompat.GetValue(fw.Id);
                // Skips a wall that appears twice, so each foundation wall yields exactly one
                // system.
                if (!usedSourceWallIds.Add(fwId))
                    continue;

                Wall sourceWall = FindCoincidentSourceWall(doc, fw);
                WallFoundation footing = null;
                footingByWallId.TryGetValue(fwId, out footing);

                results.Add(new FoundationSystem
                {
                    SourceWallId = sourceWall != null ? GalroLiaElementIdCompat.GetValue(sourceWall.Id) : GalroLiaElementIdCompat.GetValue(fw.Id),
                    FoundationWallId = GalroLiaElementIdCompat.GetValue(fw.Id),
                    WallFoundationId = footing != null ? GalroLiaElementIdCompat.GetValue(footing.Id) : 0L,
                    SourceWall = sourceWall,
                    FoundationWall = fw,
                    Footing = footing
                });
            }

            return results;
        }

        /// <summary>
        /// Among untagged straight walls whose location line coincides with the foundation wall's,
        /// picks the one whose bounding box reaches lowest. A curved or non-line foundation wall
        /// gets null. A candidate whose bounding box cannot be read counts as z = 0, and ties keep
        /// the first wall found.
        /// </summary>
        private static Wall FindCoincidentSourceWall(Document doc, Wall foundationWall)
        {
            if (doc == null || foundationWall == null)
                return null;

            LocationCurve fwLoc = foundationWall.Location as LocationCurve;
            if (fwLoc == null || !(fwLoc.Curve is Line))
                return null;

            Line fwLine = fwLoc.Curve as Line;
            Wall best = null;
            double bestZ = double.MaxValue;

            foreach (Wall candidate in new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>())
            {
                if (candidate == null || candidate.Id == foundationWall.Id)
                    continue;
                if (IsGalroLiaFoundationWall(candidate))
                    continue;

                LocationCurve cLoc = candidate.Location as LocationCurve;
                if (cLoc == null || !(cLoc.Curve is Line))
                    continue;

                Line cLine = cLoc.Curve as Line;
                if (!AreLinesCoincident(fwLine, cLine))
                    continue;

                double z = 0.0;
                try
                {
                    BoundingBoxXYZ bb = candidate.get_BoundingBox(null);
                    if (bb != null)
                        z = bb.Min.Z;
                }
                catch { }

                if (z < bestZ)
                {
                    bestZ = z;
                    best = candidate;
                }
            }

            return best;
        }

        /// <summary>
        /// Works in feet and passes on either of two tests. The first: endpoints match within 0.05
        /// ft (about 15 mm), in either order. The second: directions are within about 5.7 degrees
        /// (|cos| ≥ 0.995) and midpoints lie within 0.2 ft (about 61 mm). Example: (0,0,0)-(10,0,0)
        /// against (0.2,0,0)-(10,0,0) fails the first test but has midpoints 0.1 ft apart, so it
        /// passes the second.
        /// </summary>
        private static bool AreLinesCoincident(Line a, Line b)
        {
            if (a == null || b == null)
                return false;
            const double tol = 0.05;
            XYZ a0 = a.GetEndPoint(0);
            XYZ a1 = a.GetEndPoint(1);
            XYZ b0 = b.GetEndPoint(0);
            XYZ b1 = b.GetEndPoint(1);
            bool same = (a0.DistanceTo(b0) <= tol && a1.DistanceTo(b1) <= tol) ||
                        (a0.DistanceTo(b1) <= tol && a1.DistanceTo(b0) <= tol);
            if (same)
                return true;

            XYZ aMid = (a0 + a1) * 0.5;
            XYZ bMid = (b0 + b1) * 0.5;
            XYZ aDir = (a1 - a0);
            XYZ bDir = (b1 - b0);
            // Zero-length lines have no direction and are rejected.
            if (aDir.GetLength() < 1e-9 || bDir.GetLength() < 1e-9)
                return false;

            aDir = aDir.Normalize();
            bDir = bDir.Normalize();
            if (Math.Abs(aDir.DotProduct(bDir)) < 0.995)
                return false;

            return aMid.DistanceTo(bMid) <= (0.2);
        }

        /// <summary>
        /// Reads only the instance Comments parameter and matches the fragment as a
        /// case-insensitive substring. A missing parameter, a non-string value or any read error
        /// counts as no match.
        /// </summary>
        private static bool HasGalroLiaParameter(Element element, string fragment)
        {
            if (element == null)
                return false;
            try
            {
                Parameter p = element.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                if (p != null && p.StorageType == StorageType.String)
                {
                    String value = p.AsString();
                    if (!String.IsNullOrEmpty(value) && value.IndexOf(fragment, StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
                }
            }
            catch { }

            return false;
        }

        private static bool IsGalroLiaFoundationWall(Element element)
        {
            // Either marker text qualifies.
            return HasGalroLiaParameter(element, "GALROLIA_FOUNDATION_WALL")
                || HasGalroLiaParameter(element, "AI_FOUNDATION_WALL");
        }

        private static bool IsGalroLiaFoundationFooting(Element element)
        {
            return HasGalroLiaParameter(element, "GALROLIA_FOOTING")
                || HasGalroLiaParameter(element, "AI_FOOTING");
        }

        /// <summary>
        /// Visible here means IsHidden is false for this view. Ids of 0 or less, missing elements
        /// and any error all report as not visible.
        /// </summary>
        private static bool IsElementVisibleInSection(View section, long elementIdValue)
        {
            if (section == null || elementIdValue <= 0)
                return false;
            try
            {
                ElementId eid = GalroLiaElementIdCompat.Create(elementIdValue);
                Element e = section.Document.GetElement(eid);
                if (e == null)
                    return false;
                return !e.IsHidden(section);
            }
            catch { return false; }
        }

        /// <summary>
        /// Ids go through Create, so values beyond Int32 throw and are swallowed like any other
        /// failure. An element that cannot be hidden is left as it is, with nothing reported.
        /// </summary>
        private static void HideIfVisible(View section, long elementIdValue)
        {
            if (section == null || elementIdValue <= 0)
                return;
            try
            {
                ElementId eid = GalroLiaElementIdCompat.Create(elementIdValue);
                Element e = section.Document.GetElement(eid);
                if (e == null)
                    return;
                if (e.IsHidden(section))
                    return;
                section.HideElements(new List<ElementId> { eid });
            }
            catch { }
        }

        private static void UnhideIfHidden(View section, long elementIdValue)
        {
            if (section == null || elementIdValue <= 0)
                return;
            try
            {
                ElementId eid = GalroLiaElementIdCompat.Create(elementIdValue);
                Element e = section.Document.GetElement(eid);
                if (e == null)
                    return;
                if (e.IsHidden(section))
                    section.UnhideElements(new List<ElementId> { eid });
            }
            catch { }
        }

        /// <summary>
        /// Revit stores lengths in feet, and 1 ft is exactly 304.8 mm.
        /// </summary>
        private static double FeetToMm(double feet) { return feet * 304.8; }
    }
}
