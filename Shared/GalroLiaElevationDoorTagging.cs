/*
 * Places door type-mark tags in elevation views recognised as GalroLia or CD elevations, either in
 * its own transaction or in the caller's. TagAllGalroLiaElevations collects those views and runs
 * TagDoorsInElevation on each, summing the counts into an AggregateResult. For each view, existing
 * door tags are indexed and wall envelopes are built in view coordinates. Managed tags on doors
 * that are no longer eligible are deleted, then each door is checked for crop, host wall,
 * orientation, type mark and occlusion by a nearer wall. Eligible untagged doors get a new tag
 * above their top, shifted sideways to clear other tag heads, and each view's counters go to the
 * caller's log and a temp file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using Autodesk.Revit.DB;

namespace RevitAIPlugin.Shared
{
    public static class GalroLiaElevationDoorTagging
    {
        /// <summary>
        /// Counters, timings and outcome for one elevation view. DoorsRejectedUnsupportedHost also
        /// collects unrecognised reject reasons and doors with a blank type mark. FailedDoorIds
        /// holds at most MaxFailedDoorSamples ids, and EligibleDoorSampleIds holds at most five.
        /// </summary>
        public sealed class ViewResult
        {
            public string ViewName = "";
            public int DoorsCollected;
            public int DoorsRejectedWrongOrientation;
            public int DoorsRejectedOccludedByCloserWall;
            public int DoorsRejectedUnsupportedHost;
            public int DoorsEligible;
            public int ExistingTagsFound;
            public int TagsCreated;
            /// <summary>
            /// Counts eligible doors that already had a tag in the index, including tags that
            /// survived the stale pass.
            /// </summary>
            public int TagsReused;
            public int TagsFailed;
            public long DoorCollectionMs;
            public long WallEnvelopeBuildMs;
            /// <summary>
            /// Its stopwatch runs across both the stale-tag cleanup and the eligibility filter, so
            /// this time covers both.
            /// </summary>
            public long FacadeVisibilityMs;
            public long ExistingTagIndexMs;
            public long TagCreateReuseMs;
            /// <summary>
            /// Whole-method time, which includes resolving the tag family.
            /// </summary>
            public long DoorTaggingMs;
            public string DoorTagFamilyUsed = "";
            /// <summary>
            /// Set to one of Ok, FailedNoView, SkippedNotGalroLiaElevation, FailedNoDoorTagFamily
            /// or FailedCollector.
            /// </summary>
            public string Result = "";
            public readonly List<long> FailedDoorIds = new List<long>();
            public readonly List<long> EligibleDoorSampleIds = new List<long>();
        }

        /// <summary>
        /// Totals across all processed views, with one ViewResult per view in collection order.
        /// </summary>
        public sealed class AggregateResult
        {
            public int TagsCreated;
            public int TagsReused;
            public int TagsFailed;
            public long DoorTaggingTotalMs;
            public readonly List<ViewResult> Views = new List<ViewResult>();
            /// <summary>
            /// Takes the last non-empty family description reported by any view.
            /// </summary>
            public string DoorTagFamilyUsed = "";
            public string Result = "";
        }

        /// <summary>
        /// Marker written into the comment of each created tag. IsGalroLiaManagedDoorTag matches
        /// it, or TagCommentLegacy, to decide which tags the stale pass may delete.
        /// </summary>
        public const string TagComment = "GALROLIA_ELEVATION_OPENING_TAG_V1";
        /// <summary>Pre-rename comment value retained so existing CD tags are still recognised.</summary>
        public const string TagCommentLegacy = "AI_ELEVATION_OPENING_TAG_V1";
        public const double TagAboveHeadMm = 250d;
        public const double CollisionStepMm = 180d;
        public const double CollisionClearMm = 120d;
        /// <summary>
        /// Revit internal lengths are feet, so each millimetre constant is divided by this value;
        /// 250 mm becomes about 0.820 ft.
        /// </summary>
        private const double MmPerFoot = 304.8;
        /// <summary>
        /// Minimum absolute cosine between a wall's plan direction and the view's right direction.
        /// A value of 0.9 admits walls within about 25.8 degrees of parallel, so a wall at 45
        /// degrees (cosine 0.707) is skipped.
        /// </summary>
        private const double WallPlaneTolerance = 0.9;
        /// <summary>
        /// Depth margin for occlusion. 50 mm is about 0.164 ft, so another wall must stand more
        /// than that in front of the door centre to hide it.
        /// </summary>
        private const double FacingEpsilonMm = 50d;
        private const int MaxExistingTagsPerView = 5;
        /// <summary>
        /// Keeps the FailedDoorIds sample short in the log.
        /// </summary>
        private const int MaxFailedDoorSamples = 5;

        /// <summary>
        /// Extents of one Basic, view-parallel wall in view coordinates. MinAlong/MaxAlong run
        /// along view right and MinFacing/MaxFacing along view up. SurfaceFacing is the nearest
        /// depth along the into-view direction, and FacingNormal is the wall's plan direction.
        /// </summary>
        private sealed class WallEnvelope
        {
            public ElementId WallId;
            public double MinAlong;
            public double MaxAlong;
            public double MinFacing;
            public double MaxFacing;
            public double SurfaceFacing;
            public XYZ FacingNormal;
        }

        /// <summary>
        /// Returns FailedNoDocument for a null document and NoGalroLiaElevations when no view
        /// qualifies. With ownTransaction false, no transaction is opened here, so the caller must
        /// already have one running, because tags are created and deleted.
        /// </summary>
        public static AggregateResult TagAllGalroLiaElevations(Document doc, StringBuilder log, bool ownTransaction)
        {
            AggregateResult agg = new AggregateResult();
            Stopwatch sw = Stopwatch.StartNew();
            if (doc == null)
            {
                agg.Result = "FailedNoDocument";
                return agg;
            }

            List<View> elevations = CollectGalroLiaElevations(doc);
            if (elevations.Count == 0)
            {
                agg.Result = "NoGalroLiaElevations";
                if (log != null)
                    log.AppendLine("GALROLIA ELEVATION DOOR TAGGING: no CD elevations found.");
                return agg;
            }

            if (ownTransaction)
            {
                // One transaction covers every view, so an exception in any view rolls back the
                // tags created and deleted in all of them.
                using (Transaction tx = new Transaction(doc, "GalroLia — Elevation Door Tags"))
                {
                    tx.Start();
                    try
                    {
                        ProcessElevations(doc, elevations, agg, log);
                        // Regeneration runs before the commit, and its failure is ignored so it
                        // cannot block the commit.
                        try { doc.Regenerate(); } catch { }
                        tx.Commit();
                    }
                    catch (Exception ex)
                    {
                        // This path returns before the stopwatch is read, so DoorTaggingTotalMs
                        // stays 0 in a failed result.
                        try { tx.RollBack(); } catch { }
                        agg.Result = "Failed:" + ex.Message;
                        if (log != null)
                            log.AppendLine("Result=" + agg.Result);
                        return agg;
                    }
                }
            }
            else
            {
                ProcessElevations(doc, elevations, agg, log);
            }

            sw.Stop();
            agg.DoorTaggingTotalMs = sw.ElapsedMilliseconds;
            if (string.IsNullOrEmpty(agg.Result))
                agg.Result = "Ok";
            if (log != null)
                log.AppendLine("DoorTaggingTotalMs=" + agg.DoorTaggingTotalMs);
            return agg;
        }

        /// <summary>
        /// Tags the doors in a single view and returns its counters. The view must pass
        /// IsGalroLiaElevationView and the tag family must resolve. After that the steps run in a
        /// fixed order: index existing tags, collect doors, build wall envelopes, delete managed
        /// tags on doors that no longer qualify, filter doors, then create tags. Creating and
        /// deleting tags needs an open transaction.
        /// </summary>
        public static ViewResult TagDoorsInElevation(Document doc, View view, StringBuilder log)
        {
            ViewResult result = new ViewResult();
            Stopwatch total = Stopwatch.StartNew();
            if (doc == null || view == null)
            {
                result.Result = "FailedNoView";
                return result;
            }

            result.ViewName = view.Name ?? "";
            if (!IsGalroLiaElevationView(view))
            {
                result.Result = "SkippedNotGalroLiaElevation";
                AppendResultLog(log, result);
                return result;
            }

            string loaded, err;
            // Resolves the tag type from the family name, folder and .rfa file name. The loaded
            // and err outputs are not used here.
            FamilySymbol symbol = PluginLibraryManager.ResolveOrLoadFamilySymbol(
                doc,
                "GalroLia_DoorTag_TypeMark",
                "Tags",
                "GalroLia_DoorTag_TypeMark.rfa",
                out loaded,
                out err);
            if (symbol == null)
            {
                result.Result = "FailedNoDoorTagFamily";
                result.DoorTagFamilyUsed = "GalroLia_DoorTag_TypeMark (missing)";
                AppendResultLog(log, result);
                return result;
            }

            // Revit requires a symbol to be active before instances of it are placed. Activation
            // errors are swallowed, and any resulting creation failure is counted per door later.
            try { if (!symbol.IsActive) symbol.Activate(); } catch { }
            result.DoorTagFamilyUsed = "GalroLia_DoorTag_TypeMark / " + symbol.Name;

            // If the crop box cannot be read, cropBox stays null, which turns off the crop test in
            // IsEligibleDoor.
            BoundingBoxXYZ cropBox = null;
            try { cropBox = view.CropBox; } catch { }

            // View basis: right and up span the drawing plane. viewDir is the negated
            // ViewDirection, which points away from the viewer into the model, so a smaller depth
            // means nearer to the viewer. Null or zero vectors fall back to BasisZ.
            XYZ viewOrigin = view.Origin;
            XYZ viewRight = Normalize(view.RightDirection);
            XYZ viewUp = Normalize(view.UpDirection);
            XYZ viewDir = Normalize(view.ViewDirection.Negate());

            Stopwatch sw = Stopwatch.StartNew();
            HashSet<ElementId> taggedDoorIds;
            Dictionary<long, IndependentTag> taggedDoorTags;
            List<XYZ> existingTagPositions = new List<XYZ>();
            // Fills taggedDoorIds, the per-door tag map and the tag head positions. The positions
            // are discarded and rebuilt after the stale pass.
            IndexExistingDoorTags(doc, view, out taggedDoorIds, out taggedDoorTags, existingTagPositions);
            sw.Stop();
            result.ExistingTagIndexMs = sw.ElapsedMilliseconds;

            sw.Restart();
            IList<Element> doorInstances;
            try
            {
                // The view-scoped collector returns only door instances visible in this view. Any
                // exception ends the view as FailedCollector.
                doorInstances = new FilteredElementCollector(doc, view.Id)
                    .OfCategory(BuiltInCategory.OST_Doors)
                    .WhereElementIsNotElementType()
                    .ToElements();
            }
            catch
            {
                result.Result = "FailedCollector";
                AppendResultLog(log, result);
                return result;
            }
            sw.Stop();
            result.DoorCollectionMs = sw.ElapsedMilliseconds;
            result.DoorsCollected = doorInstances != null ? doorInstances.Count : 0;

            sw.Restart();
            List<WallEnvelope> wallEnvelopes = BuildWallEnvelopes(doc, view, viewOrigin, viewRight, viewUp, viewDir);
            // Keying envelopes by wall id value lets IsEligibleDoor find the host wall's envelope
            // directly; a duplicate key keeps the last envelope.
            Dictionary<long, WallEnvelope> envelopeByWall = new Dictionary<long, WallEnvelope>();
            for (int e = 0; e < wallEnvelopes.Count; e++)
            {
                WallEnvelope env = wallEnvelopes[e];
                if (env == null || env.WallId == null)
                    continue;
                envelopeByWall[GalroLiaElementIdCompat.GetValue(env.WallId)] = env;
            }
            sw.Stop();
            result.WallEnvelopeBuildMs = sw.ElapsedMilliseconds;
            double facingEpsilon = FacingEpsilonMm / MmPerFoot;
            sw.Restart();
            // Stale pass: each indexed tag that is managed (marker comment or type-mark tag
            // family) is rechecked against its door. If the door no longer passes IsEligibleDoor,
            // the tag is deleted and the door is dropped from both indices, so it gets a new tag
            // only if it qualifies below.
            if (taggedDoorTags.Count > 0)
            {
                // The keys are copied first because entries are removed from the dictionary inside
                // the loop.
                List<long> staleDoorKeys = new List<long>(taggedDoorTags.Keys);
                for (int sk = 0; sk < staleDoorKeys.Count; sk++)
                {
                    long doorKey = staleDoorKeys[sk];
                    IndependentTag t;
                    if (!taggedDoorTags.TryGetValue(doorKey, out t) || t == null)
                        continue;
                    if (!IsGalroLiaManagedDoorTag(t))
                        continue;
                    // The door is looked up from the stored id value. If that element is gone or
                    // is not a family instance, its tag is left alone.
                    FamilyInstance door = doc.GetElement(GalroLiaElementIdCompat.Create(doorKey)) as FamilyInstance;
                    if (door == null)
                        continue;
                    string rejectStale;
                    bool stillEligible = IsEligibleDoor(view, cropBox, door, wallEnvelopes, envelopeByWall,
                        viewOrigin, viewRight, viewUp, viewDir, facingEpsilon, out rejectStale);
                    if (stillEligible)
                        continue;
                    // If deletion throws, the tag stays indexed and still counts as existing.
                    try { doc.Delete(t.Id); } catch { continue; }
                    taggedDoorTags.Remove(doorKey);
                    taggedDoorIds.Remove(GalroLiaElementIdCompat.Create(doorKey));
                }
            }

            // Collision positions are rebuilt from the surviving tags, so deleted tags no longer
            // push new tags aside. Only the first tag per door was indexed, so only its head is
            // counted.
            existingTagPositions.Clear();
            foreach (KeyValuePair<long, IndependentTag> kv in taggedDoorTags)
            {
                XYZ tpos = GetTagHeadPosition(kv.Value);
                if (tpos != null)
                    existingTagPositions.Add(tpos);
            }

            // Measured after the stale deletions.
            result.ExistingTagsFound = taggedDoorIds.Count;

            List<FamilyInstance> eligible = new List<FamilyInstance>();
            if (doorInstances != null)
            {
                for (int i = 0; i < doorInstances.Count; i++)
                {
                    FamilyInstance door = doorInstances[i] as FamilyInstance;
                    if (door == null)
                        continue;
                    string reject;
                    if (!IsEligibleDoor(view, cropBox, door, wallEnvelopes, envelopeByWall,
                        viewOrigin, viewRight, viewUp, viewDir, facingEpsilon, out reject))
                    {
                        // Rejections are tallied by reason; any reason other than the three named
                        // ones is counted as UnsupportedHost.
                        if (string.Equals(reject, "WrongOrientation", StringComparison.Ordinal))
                            result.DoorsRejectedWrongOrientation++;
                        else if (string.Equals(reject, "UnsupportedHost", StringComparison.Ordinal))
                            result.DoorsRejectedUnsupportedHost++;
                        else if (string.Equals(reject, "OccludedByCloserWall", StringComparison.Ordinal))
                            result.DoorsRejectedOccludedByCloserWall++;
                        else
                            result.DoorsRejectedUnsupportedHost++;
                        continue;
                    }

                    // A door that passes the geometry checks still needs a non-blank type mark. A
                    // blank mark is counted as UnsupportedHost, and the door is left untagged.
                    if (string.IsNullOrWhiteSpace(GetDoorTypeMark(door)))
                    {
                        result.DoorsRejectedUnsupportedHost++;
                        continue;
                    }

                    eligible.Add(door);
                    // Only the first five eligible ids are kept as a log sample.
                    if (result.EligibleDoorSampleIds.Count < 5)
                        result.EligibleDoorSampleIds.Add(GalroLiaElementIdCompat.GetValue(door.Id));
                }
            }
            sw.Stop();
            result.FacadeVisibilityMs = sw.ElapsedMilliseconds;
            result.DoorsEligible = eligible.Count;

            // Placement distances: 250 mm is about 0.820 ft above the door top, a 180 mm step is
            // about 0.591 ft, and 120 mm clearance is about 0.394 ft.
            const double extraHeadMm = 250d;
            const double stepMm = 180d;
            const double clearMm = 120d;
            sw.Restart();
            for (int d = 0; d < eligible.Count; d++)
            {
                FamilyInstance door = eligible[d];
                ElementId doorId = door.Id;

                // A door already in the id set from an existing tag is counted as reused and gets
                // no second tag.
                if (taggedDoorIds.Contains(doorId))
                {
                    result.TagsReused++;
                    continue;
                }

                IndependentTag reuse;
                // A door missing from the id set but present in the tag map with a still-valid tag
                // is also counted as reused, and is added to the set.
                if (taggedDoorTags.TryGetValue(GalroLiaElementIdCompat.GetValue(doorId), out reuse) &&
                    reuse != null && reuse.IsValidObject)
                {
                    taggedDoorIds.Add(doorId);
                    result.TagsReused++;
                    continue;
                }

                // The placement anchor is the top-centre of the door's view bounding box. Without
                // a box, the door counts as failed.
                XYZ hostPoint = GetDoorHostFacePoint(view, door);
                if (hostPoint == null)
                {
                    result.TagsFailed++;
                    if (result.FailedDoorIds.Count < MaxFailedDoorSamples)
                        result.FailedDoorIds.Add(GalroLiaElementIdCompat.GetValue(doorId));
                    continue;
                }

                // Starts 250 mm above the anchor along view up, then tries sideways offsets. For
                // an anchor A, the candidates are A plus 0.820 ft up, then that point plus 0.207
                // ft up and 0.591 ft right, then the same to the left.
                XYZ tagPoint = FindClearTagPoint(
                    hostPoint + viewUp * (extraHeadMm / MmPerFoot),
                    viewUp, viewRight,
                    stepMm / MmPerFoot, clearMm / MmPerFoot,
                    existingTagPositions);

                try
                {
                    // Tags the door element itself, with no leader and horizontal orientation, at
                    // the chosen point.
                    IndependentTag tag = IndependentTag.Create(
                        doc,
                        symbol.Id,
                        view.Id,
                        new Reference(door),
                        false,
                        TagOrientation.Horizontal,
                        tagPoint);
                    if (tag == null)
                    {
                        result.TagsFailed++;
                        if (result.FailedDoorIds.Count < MaxFailedDoorSamples)
                            result.FailedDoorIds.Add(GalroLiaElementIdCompat.GetValue(doorId));
                        continue;
                    }
                    // The marker comment lets later runs treat this tag as managed; a failure to
                    // write it is ignored.
                    try { SiteGroundHelper.TrySetElementComment(tag, TagComment); } catch { }
                    taggedDoorIds.Add(doorId);
                    taggedDoorTags[GalroLiaElementIdCompat.GetValue(doorId)] = tag;
                    // The new head position is added so later doors in this view avoid it.
                    existingTagPositions.Add(tagPoint);
                    result.TagsCreated++;
                }
                catch
                {
                    // Any exception from Create counts the door as failed, and processing moves on
                    // to the next door.
                    result.TagsFailed++;
                    if (result.FailedDoorIds.Count < MaxFailedDoorSamples)
                        result.FailedDoorIds.Add(GalroLiaElementIdCompat.GetValue(doorId));
                }
            }
            sw.Stop();
            result.TagCreateReuseMs = sw.ElapsedMilliseconds;

            total.Stop();
            result.DoorTaggingMs = total.ElapsedMilliseconds;
            // The result is Ok whenever the loop finishes, even if some tags failed; TagsFailed
            // records those.
            result.Result = "Ok";
            AppendResultLog(log, result);
            return result;
        }

        /// <summary>
        /// Finds the first view result whose name starts with "CD &lt;compass&gt; ELEVATION",
        /// ignoring case. For compass "North", a view named "CD North Elevation - Level 1" matches.
        /// Returns null when nothing matches or the input is empty.
        /// </summary>
        public static ViewResult FindCompassResult(AggregateResult agg, string compass)
        {
            if (agg == null || agg.Views == null || string.IsNullOrEmpty(compass))
                return null;
            string want = ("CD " + compass + " ELEVATION").ToUpperInvariant();
            for (int i = 0; i < agg.Views.Count; i++)
            {
                ViewResult r = agg.Views[i];
                if (r == null)
                    continue;
                string n = (r.ViewName ?? "").ToUpperInvariant();
                if (n.StartsWith(want))
                    return r;
            }
            return null;
        }

        /// <summary>
        /// Runs TagDoorsInElevation on each view in order and adds every ViewResult, including
        /// skipped or failed ones. Sums the created, reused and failed counts, and sets Result to
        /// Ok whatever the individual view outcomes.
        /// </summary>
        private static void ProcessElevations(Document doc, List<View> elevations, AggregateResult agg, StringBuilder log)
        {
            for (int i = 0; i < elevations.Count; i++)
            {
                ViewResult r = TagDoorsInElevation(doc, elevations[i], log);
                agg.Views.Add(r);
                agg.TagsCreated += r.TagsCreated;
                agg.TagsReused += r.TagsReused;
                agg.TagsFailed += r.TagsFailed;
                if (!string.IsNullOrEmpty(r.DoorTagFamilyUsed))
                    agg.DoorTagFamilyUsed = r.DoorTagFamilyUsed;
            }
            agg.Result = "Ok";
        }

        /// <summary>
        /// Checks one door in order and stops at the first failure. It needs a readable view
        /// bounding box, overlap with the crop box, a Basic host wall with a plan direction, a wall
        /// within WallPlaneTolerance of view right (else WrongOrientation), an envelope for the
        /// host wall, and no other wall standing in front (else OccludedByCloserWall). All other
        /// failures report UnsupportedHost.
        /// </summary>
        private static bool IsEligibleDoor(
            View view,
            BoundingBoxXYZ cropBox,
            FamilyInstance door,
            List<WallEnvelope> wallEnvelopes,
            Dictionary<long, WallEnvelope> envelopeByWall,
            XYZ viewOrigin,
            XYZ viewRight,
            XYZ viewUp,
            XYZ viewDir,
            double facingEpsilon,
            out string rejectReason)
        {
            rejectReason = "";
            if (door == null)
            {
                rejectReason = "UnsupportedHost";
                return false;
            }

            BoundingBoxXYZ doorBox = null;
            try { doorBox = door.get_BoundingBox(view); }
            catch { }
            if (doorBox == null || doorBox.Min == null || doorBox.Max == null)
            {
                rejectReason = "UnsupportedHost";
                return false;
            }

            // Only tested when the crop box could be read. BoundsOverlap returns false for a crop
            // box without a transform, which rejects the door.
            if (cropBox != null && !BoundsOverlap(cropBox, doorBox))
            {
                rejectReason = "UnsupportedHost";
                return false;
            }

            Wall hostWall = door.Host as Wall;
            if (hostWall == null)
            {
                rejectReason = "UnsupportedHost";
                return false;
            }

            WallKind hostKind = WallKind.Unknown;
            try
            {
                if (hostWall.WallType != null)
                    hostKind = hostWall.WallType.Kind;
            }
            catch { }
            // Curtain, stacked and other non-Basic kinds are rejected, matching the walls admitted
            // to the envelopes.
            if (hostKind != WallKind.Basic)
            {
                rejectReason = "UnsupportedHost";
                return false;
            }

            XYZ wallDir = GetWallDirection(hostWall);
            if (wallDir == null)
            {
                rejectReason = "UnsupportedHost";
                return false;
            }

            // A host wall running along view right gives an absolute dot of 1 and passes; a
            // perpendicular one gives 0 and is WrongOrientation.
            if (Math.Abs(wallDir.DotProduct(viewRight)) < WallPlaneTolerance)
            {
                rejectReason = "WrongOrientation";
                return false;
            }

            // Uses the centre of the door's view bounding box, falling back to the door's location
            // point.
            XYZ doorFacePoint = GetDoorHostFacePoint(view, door, doorBox);
            if (doorFacePoint == null)
            {
                rejectReason = "UnsupportedHost";
                return false;
            }

            // Door centre in view coordinates: x along right, y along up, and z as depth away from
            // the viewer.
            double xDoor = (doorFacePoint - viewOrigin).DotProduct(viewRight);
            double yDoor = (doorFacePoint - viewOrigin).DotProduct(viewUp);
            double zDoor = (doorFacePoint - viewOrigin).DotProduct(viewDir);
            WallEnvelope facingWallEnv;
            // The host wall must itself have an envelope. A host wall not collected in this view,
            // or one with no bounding box, rejects the door.
            if (!envelopeByWall.TryGetValue(GalroLiaElementIdCompat.GetValue(hostWall.Id), out facingWallEnv) ||
                facingWallEnv == null)
            {
                rejectReason = "UnsupportedHost";
                return false;
            }

            double doorFacingMin;
            double doorFacingMax;
            // Vertical extent of the door box along view up, compared against the vertical ranges
            // of other walls.
            GetBoundingBoxViewRange(doorBox, viewOrigin, viewUp, out doorFacingMin, out doorFacingMax);

            double doorFacingPoint = yDoor;

            // The host wall id is passed so the door is not tested against its own host wall.
            if (IsFacadeOccluded(
                wallEnvelopes,
                hostWall.Id,
                xDoor,
                doorFacingPoint,
                doorFacingMin,
                doorFacingMax,
                zDoor,
                facingEpsilon))
            {
                rejectReason = "OccludedByCloserWall";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns true when some wall other than the host covers the door's x position, overlaps
        /// the door vertically (by range or by centre), and has its nearest face more than epsilon
        /// closer to the viewer than the door centre. With door depth 10.0 ft and epsilon 0.164 ft,
        /// a wall with SurfaceFacing 9.5 occludes and one at 9.9 does not.
        /// </summary>
        private static bool IsFacadeOccluded(
            List<WallEnvelope> wallEnvelopes,
            ElementId hostWallId,
            double xDoor,
            double yDoor,
            double yDoorMin,
            double yDoorMax,
            double depthDoor,
            double epsilon)
        {
            if (wallEnvelopes == null)
                return false;

            // A null host id maps to -1, which keeps every envelope in play.
            long hostKey = hostWallId != null ? GalroLiaElementIdCompat.GetValue(hostWallId) : -1L;
            for (int i = 0; i < wallEnvelopes.Count; i++)
            {
                WallEnvelope env = wallEnvelopes[i];
                if (env == null || env.WallId == null)
                    continue;
                if (GalroLiaElementIdCompat.GetValue(env.WallId) == hostKey)
                    continue;
                // A wall that does not span the door's position along view right cannot hide it.
                if (xDoor < env.MinAlong || xDoor > env.MaxAlong)
                    continue;

                bool doorLinear = !(yDoorMax < env.MinFacing || yDoorMin > env.MaxFacing);
                bool doorPoint = yDoor >= env.MinFacing && yDoor <= env.MaxFacing;
                if (!(doorLinear || doorPoint))
                    continue;

                if (env.SurfaceFacing < depthDoor - epsilon)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Builds an envelope for each Basic wall visible in the view whose plan direction lies
        /// within WallPlaneTolerance of view right. Extents come from the wall's view bounding box,
        /// falling back to its model box. A collector exception leaves the envelopes built so far.
        /// </summary>
        private static List<WallEnvelope> BuildWallEnvelopes(
            Document doc,
            View view,
            XYZ viewOrigin,
            XYZ viewRight,
            XYZ viewUp,
            XYZ viewDir)
        {
            List<WallEnvelope> envelopes = new List<WallEnvelope>();
            if (doc == null || view == null)
                return envelopes;

            try
            {
                IList<Element> walls = new FilteredElementCollector(doc, view.Id)
                    .OfClass(typeof(Wall))
                    .WhereElementIsNotElementType()
                    .ToElements();

                for (int i = 0; i < walls.Count; i++)
                {
                    Wall wall = walls[i] as Wall;
                    if (wall == null)
                        continue;
                    try
                    {
                        // Wall types that throw on access are skipped, like non-Basic ones.
                        if (wall.WallType == null || wall.WallType.Kind != WallKind.Basic)
                            continue;
                    }
                    catch
                    {
                        continue;
                    }

                    XYZ wallDir = GetWallDirection(wall);
                    if (wallDir == null)
                        continue;
                    // Only consider walls that run along the elevation's right direction.
                    if (Math.Abs(wallDir.DotProduct(viewRight)) < WallPlaneTolerance)
                        continue;

                    BoundingBoxXYZ wallBox = null;
                    try { wallBox = wall.get_BoundingBox(view); } catch { }
                    if (wallBox == null)
                    {
                        try { wallBox = wall.get_BoundingBox(null); } catch { }
                    }
                    if (wallBox == null || wallBox.Min == null || wallBox.Max == null)
                        continue;

                    double along0, along1;
                    // Projects the box onto view right, view up and the into-view depth, keeping
                    // only the nearest depth.
                    GetBoundingBoxViewRange(wallBox, viewOrigin, viewRight, out along0, out along1);
                    double facing0, facing1;
                    GetBoundingBoxViewRange(wallBox, viewOrigin, viewUp, out facing0, out facing1);
                    double surfaceFacing;
                    GetWallBoxDepthExtreme(wallBox, viewOrigin, viewDir, out surfaceFacing);

                    envelopes.Add(new WallEnvelope
                    {
                        WallId = wall.Id,
                        MinAlong = along0,
                        MaxAlong = along1,
                        MinFacing = facing0,
                        MaxFacing = facing1,
                        SurfaceFacing = surfaceFacing,
                        FacingNormal = wallDir
                    });
                }
            }
            catch { }

            return envelopes;
        }

        /// <summary>
        /// Moves all eight box corners to model space with the box transform (identity when null),
        /// projects them onto axis relative to origin, and keeps the smallest and largest values.
        /// An axis-aligned box from x 2 to 5, with origin at x 1 and axis BasisX, gives min 1 and
        /// max 4.
        /// </summary>
        private static void GetBoundingBoxViewRange(
            BoundingBoxXYZ box,
            XYZ origin,
            XYZ axis,
            out double min,
            out double max)
        {
            min = double.MaxValue;
            max = double.MinValue;
            Transform t = box.Transform ?? Transform.Identity;
            XYZ[] corners = new XYZ[]
            {
                box.Min,
                new XYZ(box.Max.X, box.Min.Y, box.Min.Z),
                new XYZ(box.Min.X, box.Max.Y, box.Min.Z),
                new XYZ(box.Min.X, box.Min.Y, box.Max.Z),
                new XYZ(box.Max.X, box.Max.Y, box.Min.Z),
                new XYZ(box.Max.X, box.Min.Y, box.Max.Z),
                new XYZ(box.Min.X, box.Max.Y, box.Max.Z),
                box.Max
            };
            for (int i = 0; i < corners.Length; i++)
            {
                double v = (t.OfPoint(corners[i]) - origin).DotProduct(axis);
                if (v < min)
                    min = v;
                if (v > max)
                    max = v;
            }
        }

        /// <summary>Minimum extent of the box along <paramref name="axis"/>.</summary>
        private static void GetWallBoxDepthExtreme(
            BoundingBoxXYZ box,
            XYZ origin,
            XYZ axis,
            out double min)
        {
            // Same corner projection as GetBoundingBoxViewRange, keeping only the minimum. Along
            // the into-view axis, that minimum is the face nearest the viewer.
            min = double.MaxValue;
            Transform t = box.Transform ?? Transform.Identity;
            XYZ[] corners = new XYZ[]
            {
                box.Min,
                new XYZ(box.Max.X, box.Min.Y, box.Min.Z),
                new XYZ(box.Min.X, box.Max.Y, box.Min.Z),
                new XYZ(box.Min.X, box.Min.Y, box.Max.Z),
                new XYZ(box.Max.X, box.Max.Y, box.Min.Z),
                new XYZ(box.Max.X, box.Min.Y, box.Max.Z),
                new XYZ(box.Min.X, box.Max.Y, box.Max.Z),
                box.Max
            };
            for (int i = 0; i < corners.Length; i++)
            {
                double d = (t.OfPoint(corners[i]) - origin).DotProduct(axis);
                if (d < min)
                    min = d;
            }
        }

        /// <summary>
        /// Tests whether a box overlaps the crop box in the crop box's own X and Y, ignoring depth.
        /// Corners go to model space through the box transform, then into crop space through the
        /// inverse crop transform. It uses the min corner, the max corner and three corners that
        /// each change one coordinate from the min.
        /// </summary>
        private static bool BoundsOverlap(BoundingBoxXYZ cropBox, BoundingBoxXYZ box)
        {
            if (cropBox == null || cropBox.Transform == null || box == null)
                return false;

            Transform inv = cropBox.Transform.Inverse;
            Transform t = box.Transform ?? Transform.Identity;
            XYZ[] corners = new XYZ[]
            {
                t.OfPoint(box.Min),
                t.OfPoint(new XYZ(box.Max.X, box.Min.Y, box.Min.Z)),
                t.OfPoint(new XYZ(box.Min.X, box.Max.Y, box.Min.Z)),
                t.OfPoint(new XYZ(box.Min.X, box.Min.Y, box.Max.Z)),
                t.OfPoint(box.Max)
            };
            double minX = double.MaxValue;
            double maxX = double.MinValue;
            double minY = double.MaxValue;
            double maxY = double.MinValue;
            for (int i = 0; i < corners.Length; i++)
            {
                XYZ local = inv.OfPoint(corners[i]);
                if (local.X < minX)
                    minX = local.X;
                if (local.X > maxX)
                    maxX = local.X;
                if (local.Y < minY)
                    minY = local.Y;
                if (local.Y > maxY)
                    maxY = local.Y;
            }

            // Separation on either in-plane axis means no overlap; touching edges still count as
            // overlap.
            if (maxX < cropBox.Min.X || minX > cropBox.Max.X)
                return false;
            if (maxY < cropBox.Min.Y || minY > cropBox.Max.Y)
                return false;
            return true;
        }

        /// <summary>
        /// Plan direction from the location curve's start point to its end point, with Z dropped;
        /// for an arc this is the chord. A vertical or degenerate curve (length under 1e-9 ft)
        /// gives null. The sign does not matter, because callers compare absolute dot products.
        /// </summary>
        private static XYZ GetWallDirection(Wall wall)
        {
            LocationCurve locationCurve = wall != null ? wall.Location as LocationCurve : null;
            if (locationCurve == null || locationCurve.Curve == null)
                return null;

            XYZ dir = locationCurve.Curve.GetEndPoint(1) - locationCurve.Curve.GetEndPoint(0);
            dir = new XYZ(dir.X, dir.Y, 0d);
            if (dir.GetLength() < 0.000000001d)
                return null;
            return dir.Normalize();
        }

        /// <summary>
        /// Centre of the door bounding box in model space, or the location point when no box is
        /// given. This overload serves the eligibility and occlusion tests; the two-argument
        /// overload anchors tag placement at the top.
        /// </summary>
        private static XYZ GetDoorHostFacePoint(View view, FamilyInstance door, BoundingBoxXYZ doorBox)
        {
            if (doorBox != null && doorBox.Min != null && doorBox.Max != null)
            {
                Transform t = doorBox.Transform;
                if (t == null)
                    t = Transform.Identity;
                XYZ localCentre = (doorBox.Min + doorBox.Max) * 0.5;
                return t.OfPoint(localCentre);
            }

            LocationPoint locationPoint = door != null ? door.Location as LocationPoint : null;
            if (locationPoint == null)
                return null;

            return locationPoint.Point;
        }

        /// <summary>One pass over door tags in the view: taggedDoorIds, tags by door id, and tag positions.</summary>
        private static void IndexExistingDoorTags(
            Document doc,
            View view,
            out HashSet<ElementId> taggedDoorIds,
            out Dictionary<long, IndependentTag> taggedDoorTags,
            List<XYZ> existingTagPositions)
        {
            // Only the first tag found per door is stored; further tags on the same door are
            // skipped, positions included. An exception leaves whatever was indexed up to that
            // point.
            taggedDoorIds = new HashSet<ElementId>();
            taggedDoorTags = new Dictionary<long, IndependentTag>();

            if (doc == null || view == null)
                return;

            try
            {
                IList<Element> tags = new FilteredElementCollector(doc, view.Id)
                    .OfCategory(BuiltInCategory.OST_DoorTags)
                    .WhereElementIsNotElementType()
                    .ToElements();

                for (int i = 0; i < tags.Count; i++)
                {
                    IndependentTag tag = tags[i] as IndependentTag;
                    if (tag == null)
                        continue;

                    ElementId taggedId = AnnotationPlacementUtils.GetTaggedLocalElementId(tag);
                    // Tags whose tagged element cannot be resolved are not indexed.
                    if (taggedId == null || taggedId == ElementId.InvalidElementId)
                        continue;
                    if (!taggedDoorIds.Add(taggedId))
                        continue;

                    taggedDoorTags[GalroLiaElementIdCompat.GetValue(taggedId)] = tag;
                    XYZ pos = GetTagHeadPosition(tag);
                    if (pos != null && existingTagPositions != null)
                        existingTagPositions.Add(pos);
                }
            }
            catch { }
        }

        /// <summary>
        /// Scans every non-template view in the document and keeps those that
        /// IsGalroLiaElevationView accepts. An exception returns the views gathered so far,
        /// possibly none.
        /// </summary>
        private static List<View> CollectGalroLiaElevations(Document doc)
        {
            List<View> views = new List<View>();
            if (doc == null)
                return views;
            try
            {
                IList<Element> list = new FilteredElementCollector(doc)
                    .OfClass(typeof(View))
                    .WhereElementIsNotElementType()
                    .ToElements();
                for (int i = 0; i < list.Count; i++)
                {
                    View v = list[i] as View;
                    if (v == null || v.IsTemplate)
                        continue;
                    if (!IsGalroLiaElevationView(v))
                        continue;
                    views.Add(v);
                }
            }
            catch { }
            return views;
        }

        /// <summary>
        /// Accepts only elevation views that pass any one of four identity checks, tried in order:
        /// style, registry ownership, legacy name, then CD name.
        /// </summary>
        private static bool IsGalroLiaElevationView(View v)
        {
            if (v == null || v.IsTemplate)
                return false;
            if (v.ViewType != ViewType.Elevation)
                return false;
            if (GalroLiaElevationStyle.IsGalroLiaElevation(v))
                return true;
            if (GalroLiaOutputRegistry.IsGalroLiaOwned(v))
                return true;
            if (GalroLiaOutputRegistry.IsLegacyAiElevationName(v.Name))
                return true;
            return GalroLiaOutputRegistry.IsCdElevationName(v.Name);
        }

        /// <summary>
        /// A tag is managed if its comment equals TagComment or TagCommentLegacy, or if its type's
        /// family is recognised as the door type-mark tag family. Each test swallows its own
        /// exceptions, so the second test still runs.
        /// </summary>
        private static bool IsGalroLiaManagedDoorTag(IndependentTag tag)
        {
            if (tag == null)
                return false;
            try
            {
                if (GalroLiaNamedIdentities.NameEqualsAny(
                        SiteGroundHelper.GetElementComment(tag), new string[] { TagComment, TagCommentLegacy }))
                    return true;
            }
            catch { }
            try
            {
                FamilySymbol sym = tag.Document.GetElement(tag.GetTypeId()) as FamilySymbol;
                if (sym != null && sym.Family != null &&
                    PluginLibraryManager.IsDoorTypeMarkTagFamily(sym.Family.Name))
                    return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Reads the type-level type mark from the door's symbol. Returns null when the parameter
        /// is missing, holds no string, or throws.
        /// </summary>
        private static string GetDoorTypeMark(FamilyInstance fi)
        {
            if (fi == null || fi.Symbol == null)
                return null;
            try
            {
                Parameter p = fi.Symbol.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_MARK);
                return p != null ? p.AsString() : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Centre of door's 2D view bbox along view-right, at top along view-up.</summary>
        private static XYZ GetDoorHostFacePoint(View view, FamilyInstance door)
        {
            // Returns null when the view gives no bounding box, which TagDoorsInElevation counts
            // as a failed tag.
            BoundingBoxXYZ box = null;
            try { box = door.get_BoundingBox(view); }
            catch { }
            if (box == null || box.Min == null || box.Max == null)
                return null;

            Transform t = box.Transform;
            if (t == null)
                t = Transform.Identity;

            // X and Y are centred, and Z is taken at Max, the top of the box in its local frame.
            XYZ localMid = new XYZ(
                (box.Min.X + box.Max.X) * 0.5,
                (box.Min.Y + box.Max.Y) * 0.5,
                box.Max.Z);
            return t.OfPoint(localMid);
        }

        /// <summary>
        /// Tries the base point, then one step right and one step left, each raised by 0.35 of a
        /// step, and returns the first that is not within clearFt of an existing tag head. With a
        /// step of 0.591 ft, the side candidates rise about 0.207 ft. If all three are crowded, the
        /// base point is used anyway.
        /// </summary>
        private static XYZ FindClearTagPoint(XYZ basePoint, XYZ up, XYZ right, double stepFt, double clearFt, List<XYZ> existing)
        {
            XYZ[] candidates = new XYZ[]
            {
                basePoint,
                basePoint + up * (stepFt * 0.35) + right * stepFt,
                basePoint + up * (stepFt * 0.35) - right * stepFt
            };

            for (int i = 0; i < candidates.Length; i++)
            {
                XYZ p = candidates[i];
                if (p == null)
                    continue;
                if (!IsTooClose(p, existing, clearFt))
                    return p;
            }

            return basePoint;
        }

        private static bool IsTooClose(XYZ p, List<XYZ> existing, double clearFt)
        {
            if (p == null || existing == null)
                return false;
            for (int i = 0; i < existing.Count; i++)
            {
                XYZ e = existing[i];
                if (e == null)
                    continue;
                if (p.DistanceTo(e) < clearFt)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Prefers TagHeadPosition and falls back to a location point; returns null when neither
        /// can be read.
        /// </summary>
        private static XYZ GetTagHeadPosition(IndependentTag tag)
        {
            if (tag == null)
                return null;
            try { return tag.TagHeadPosition; }
            catch { }
            try
            {
                LocationPoint lp = tag.Location as LocationPoint;
                if (lp != null)
                    return lp.Point;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Null or zero vectors become BasisZ, so later dot products always run on a unit
        /// direction.
        /// </summary>
        private static XYZ Normalize(XYZ v)
        {
            if (v == null || v.IsZeroLength())
                return XYZ.BasisZ;
            return v.Normalize();
        }

        /// <summary>
        /// Formats every counter, both sample id lists and the result into one block. Appends that
        /// block to the caller's log when one is given, and to GalroLiaElevationDoorTagging.txt in
        /// a RevitAIPlugin folder under the user's temp path. File errors are ignored, so logging
        /// cannot fail the tagging.
        /// </summary>
        private static void AppendResultLog(StringBuilder log, ViewResult r)
        {
            if (r == null)
                return;

            StringBuilder localLog = new StringBuilder();
            localLog.AppendLine("GALROLIA ELEVATION DOOR TAGGING");
            localLog.AppendLine("---------------------------------");
            localLog.AppendLine("View=" + r.ViewName);
            localLog.AppendLine("DoorsCollected=" + r.DoorsCollected);
            localLog.AppendLine("DoorsRejectedWrongOrientation=" + r.DoorsRejectedWrongOrientation);
            localLog.AppendLine("DoorsRejectedOccludedByCloserWall=" + r.DoorsRejectedOccludedByCloserWall);
            localLog.AppendLine("DoorsRejectedUnsupportedHost=" + r.DoorsRejectedUnsupportedHost);
            localLog.AppendLine("DoorsEligible=" + r.DoorsEligible);
            localLog.AppendLine("ExistingTagsFound=" + r.ExistingTagsFound);
            localLog.AppendLine("TagsCreated=" + r.TagsCreated);
            localLog.AppendLine("TagsReused=" + r.TagsReused);
            localLog.AppendLine("TagsFailed=" + r.TagsFailed);
            localLog.AppendLine("DoorCollectionMs=" + r.DoorCollectionMs);
            localLog.AppendLine("WallEnvelopeBuildMs=" + r.WallEnvelopeBuildMs);
            localLog.AppendLine("FacadeVisibilityMs=" + r.FacadeVisibilityMs);
            localLog.AppendLine("ExistingTagIndexMs=" + r.ExistingTagIndexMs);
            localLog.AppendLine("TagCreateReuseMs=" + r.TagCreateReuseMs);
            localLog.AppendLine("DoorTaggingMs=" + r.DoorTaggingMs);
            if (r.EligibleDoorSampleIds.Count > 0)
            {
                localLog.Append("EligibleDoorSampleIds=");
                for (int i = 0; i < r.EligibleDoorSampleIds.Count; i++)
                {
                    if (i > 0) localLog.Append(",");
                    localLog.Append(r.EligibleDoorSampleIds[i]);
                }
                localLog.AppendLine();
            }
            if (r.FailedDoorIds.Count > 0)
            {
                localLog.Append("FailedDoorIds=");
                for (int i = 0; i < r.FailedDoorIds.Count; i++)
                {
                    if (i > 0) localLog.Append(",");
                    localLog.Append(r.FailedDoorIds[i]);
                }
                localLog.AppendLine();
            }
            localLog.AppendLine("Result=" + r.Result);

            if (log != null)
                log.Append(localLog.ToString());

            try
            {
                string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "RevitAIPlugin");
                if (!System.IO.Directory.Exists(dir))
                    System.IO.Directory.CreateDirectory(dir);
                System.IO.File.AppendAllText(
                    System.IO.Path.Combine(dir, "GalroLiaElevationDoorTagging.txt"),
                    localLog.ToString() + Environment.NewLine,
                    Encoding.UTF8);
            }
            catch { }
        }
    }
}
