/*
 * Records which doors, windows and curtain walls a plugin-made dimension chain on a plan view was
 * built from, and later tells whether those openings have since been deleted, moved, re-hosted or
 * changed category. A ChainRecord is serialized to JSON and kept in its own DataStorage element
 * under one extensible-storage schema; SaveChain writes it, while LoadChainsForPlan and
 * FindDataStorage read it back by scanning every DataStorage. Check loads a plan's chains, passes
 * each through EvaluateChain and builds a text report. The delete methods remove a chain's
 * Dimension and DetailCurve elements first, then its DataStorage. Anything that creates or deletes
 * elements needs an open Revit transaction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Newtonsoft.Json;

namespace RevitAIPlugin.Shared
{
    public static class FullStackV5Preflight
    {
        #region Schema and constants

        /// <summary>
        /// Fixed schema identity; Schema.Lookup with this value is how every read and write finds
        /// the stored chains, so changing it hides chains saved earlier.
        /// </summary>
        private static readonly Guid SchemaGuid = new Guid("B7E4D1A0-3C5F-4E2B-9A81-6D0F2C8E5B17");
        /// <summary>
        /// Copied into each record on save; EvaluateChain treats an empty value as an incomplete,
        /// legacy fingerprint.
        /// </summary>
        public const string SchemaVersion = "1";
        private const string SchemaNameLiteral = "RevitAI_FullStackV5AutoChain";
        private const string PayloadFieldName = "PayloadJson";
        /// <summary>
        /// Prefix of the DataStorage element name; the name is only a label, because lookup goes
        /// through the JSON payload.
        /// </summary>
        private const string DsNameTemplate = "RevitAI FullStack V5 Auto Chain";
        /// <summary>
        /// Converted to feet (5 / 304.8 ≈ 0.0164 ft) in EvaluateChain before it is compared with
        /// distances in Revit's internal units.
        /// </summary>
        public const double MovementToleranceMm = 5.0;
        #endregion

        #region Fingerprint models

        /// <summary>
        /// One opening as it was when the chain was built; X, Y and Z are in feet, taken from
        /// GetElementLocation, so they are compared with that same method's current result.
        /// </summary>
        public sealed class OpeningFingerprint
        {
            public long ElementId;
            public string Category;
            public long HostWallId;
            public double X;
            public double Y;
            public double Z;
            public double WidthFt;
            public string TypeName;
        }

        /// <summary>
        /// Serialized as a whole to JSON by SaveChain, so every public field here is persisted and
        /// must stay compatible with records already in models.
        /// </summary>
        public sealed class ChainRecord
        {
            public string ChainId;
            public long PlanViewId;
            public string PlanName;
            public string SideName;
            public string CreatedUtc;
            public string DocumentTitle;
            public string SchemaVersion = FullStackV5Preflight.SchemaVersion;
            public List<OpeningFingerprint> Openings = new List<OpeningFingerprint>();
            public List<long> DimensionIds = new List<long>();
            public List<long> HelperIds = new List<long>();
        }

        /// <summary>
        /// Only Current means the chain still matches the model; Check treats every other value as
        /// stale, including UnknownLegacyChain.
        /// </summary>
        public enum ChainStatus
        {
            Current,
            StaleOpeningMoved,
            StaleOpeningDeleted,
            StaleHostChanged,
            BrokenAiElements,
            UnknownLegacyChain
        }

        /// <summary>
        /// Status holds a text label that can differ from the ChainStatus names, such as
        /// "NoLongerDoorOrWindow"; MovementMm is filled only for moved openings.
        /// </summary>
        public sealed class StaleOpeningDetail
        {
            public long OpeningElementId;
            public string Status;
            public XYZ StoredXyz;
            public XYZ CurrentXyz;
            public double MovementMm;
        }

        /// <summary>
        /// Defaults to UnknownLegacyChain, so a result is only Current once EvaluateChain has
        /// checked every opening.
        /// </summary>
        public sealed class ChainCheckResult
        {
            public ChainRecord Record;
            public ChainStatus Status = ChainStatus.UnknownLegacyChain;
            public string Message = "";
            public List<StaleOpeningDetail> Details = new List<StaleOpeningDetail>();
        }

        public sealed class FullStackPreflightResult
        {
            public long PlanViewId;
            public string PlanName = "";
            public List<ChainCheckResult> Chains = new List<ChainCheckResult>();
            public bool HasStaleChains;
            public string DiagnosticSummary = "";
        }
        #endregion

        #region Preflight and staleness

        /// <summary>
        /// Builds the report line by line alongside the result; with null input or no stored chains
        /// it returns early with a short summary, HasStaleChains false and an empty Chains list.
        /// </summary>
        public static FullStackPreflightResult Check(Document doc, ViewPlan plan)
        {
            var result = new FullStackPreflightResult();
            if (doc == null || plan == null)
            {
                result.DiagnosticSummary = "Document or plan null.";
                return result;
            }

            result.PlanViewId = GalroLiaElementIdCompat.GetValue(plan.Id);
            result.PlanName = plan.Name ?? "";

            // planViewId is the plan's real id here, so only chains saved for this view are
            // loaded, never the whole document.
            var chains = LoadChainsForPlan(doc, GalroLiaElementIdCompat.GetValue(plan.Id));
            if (chains.Count == 0)
            {
                result.DiagnosticSummary = "FULLSTACK PREFLIGHT\nNo fingerprint-backed FullStack V5 Auto chains for this plan.";
                return result;
            }

            var sb = new StringBuilder();
            sb.AppendLine("FULLSTACK PREFLIGHT");
            sb.AppendLine("Source Plan: " + result.PlanName);
            sb.AppendLine("Fingerprint chains: " + chains.Count);

            for (int i = 0; i < chains.Count; i++)
            {
                ChainCheckResult chainResult = EvaluateChain(doc, chains[i]);
                result.Chains.Add(chainResult);
                // One chain that is not Current is enough to flag the whole plan as stale.
                if (chainResult.Status != ChainStatus.Current)
                    result.HasStaleChains = true;

                sb.AppendLine();
                sb.AppendLine("Chain: " + (chainResult.Record != null ? chainResult.Record.ChainId : "?"));
                sb.AppendLine("Side: " + (chainResult.Record != null ? chainResult.Record.SideName : "?"));
                sb.AppendLine("Status: " + chainResult.Status);
                if (!string.IsNullOrEmpty(chainResult.Message))
                    sb.AppendLine("Message: " + chainResult.Message);
                for (int k = 0; k < chainResult.Details.Count; k++)
                {
                    StaleOpeningDetail d = chainResult.Details[k];
                    sb.AppendLine("Opening ElementId: " + d.OpeningElementId);
                    sb.AppendLine("  Detail: " + d.Status);
                    if (d.StoredXyz != null)
                        sb.AppendLine("  Stored XYZ: " + FormatXyz(d.StoredXyz));
                    if (d.CurrentXyz != null)
                        sb.AppendLine("  Current XYZ: " + FormatXyz(d.CurrentXyz));
                    // Moved openings are the only details with a nonzero movement, so other
                    // details skip this line.
                    if (d.MovementMm > 0)
                        sb.AppendLine("  Movement mm: " + d.MovementMm.ToString("0.###"));
                }
            }

            result.DiagnosticSummary = sb.ToString();
            return result;
        }

        /// <summary>
        /// Reports only the first problem found: dimensions are checked before openings, and each
        /// opening in turn is checked for deletion, category change, movement and then host change.
        /// </summary>
        public static ChainCheckResult EvaluateChain(Document doc, ChainRecord record)
        {
            var result = new ChainCheckResult();
            result.Record = record;

            if (doc == null || record == null)
            {
                result.Status = ChainStatus.UnknownLegacyChain;
                result.Message = "Missing record.";
                return result;
            }

            // Records without a version or without openings cannot be compared, so they count as
            // legacy rather than current.
            if (string.IsNullOrEmpty(record.SchemaVersion) ||
                record.Openings == null || record.Openings.Count == 0)
            {
                result.Status = ChainStatus.UnknownLegacyChain;
                result.Message = "Incomplete fingerprint.";
                return result;
            }

            // A single missing dimension makes the chain BrokenAiElements, even if every opening
            // is unchanged.
            if (record.DimensionIds != null)
            {
                for (int i = 0; i < record.DimensionIds.Count; i++)
                {
                    Element dim = doc.GetElement(GalroLiaElementIdCompat.Create(record.DimensionIds[i]));
                    if (dim == null || !dim.IsValidObject)
                    {
                        result.Status = ChainStatus.BrokenAiElements;
                        result.Message = "Missing AI dimension ElementId=" + record.DimensionIds[i];
                        return result;
                    }
                }
            }

            double tol = MovementToleranceMm / 304.8;
            for (int oi = 0; oi < record.Openings.Count; oi++)
            {
                OpeningFingerprint fp = record.Openings[oi];
                // Null entries in the opening list are skipped instead of marking the chain stale.
                if (fp == null) continue;

                Element e = doc.GetElement(GalroLiaElementIdCompat.Create(fp.ElementId));
                if (e == null || !e.IsValidObject)
                {
                    result.Status = ChainStatus.StaleOpeningDeleted;
                    result.Details.Add(new StaleOpeningDetail
                    {
                        OpeningElementId = fp.ElementId,
                        Status = "StaleOpeningDeleted",
                        StoredXyz = new XYZ(fp.X, fp.Y, fp.Z)
                    });
                    result.Message = "Opening deleted ElementId=" + fp.ElementId;
                    return result;
                }

                string cat = ClassifyOpeningCategory(e);
                // A category change only fails the chain when a stored Door or Window is now
                // neither; Door to Window, or changes involving a stored CurtainWall or Other,
                // fall through to the position checks.
                if (!string.Equals(cat, fp.Category, StringComparison.OrdinalIgnoreCase))
                {
                    if (!IsOpeningCategoryName(fp.Category) || !IsOpeningCategoryName(cat))
                    {
                        if (IsOpeningCategoryName(fp.Category) && !IsOpeningCategoryName(cat))
                        {
                            result.Status = ChainStatus.StaleOpeningDeleted;
                            result.Details.Add(new StaleOpeningDetail
                            {
                                OpeningElementId = fp.ElementId,
                                Status = "NoLongerDoorOrWindow",
                                StoredXyz = new XYZ(fp.X, fp.Y, fp.Z)
                            });
                            result.Message = "Opening no longer Door/Window ElementId=" + fp.ElementId;
                            return result;
                        }
                    }
                }

                XYZ current = GetElementLocation(e);
                XYZ stored = new XYZ(fp.X, fp.Y, fp.Z);
                // When no current location can be found, the movement check is skipped and the
                // opening is not treated as moved.
                if (current != null)
                {
                    double dist = current.DistanceTo(stored);
                    // Example: an opening whose point shifted 0.02 ft gives 0.02 > 0.0164, so it
                    // is stale with MovementMm = 0.02 × 304.8 ≈ 6.1.
                    if (dist > tol)
                    {
                        result.Status = ChainStatus.StaleOpeningMoved;
                        result.Details.Add(new StaleOpeningDetail
                        {
                            OpeningElementId = fp.ElementId,
                            Status = "StaleOpeningMoved",
                            StoredXyz = stored,
                            CurrentXyz = current,
                            MovementMm = dist * 304.8
                        });
                        result.Message = "Opening moved ElementId=" + fp.ElementId;
                        return result;
                    }
                }

                long curHost = GetHostWallId(e);
                // Both ids must be positive, so an opening with no host then or now, such as a
                // curtain wall that is not a FamilyInstance, never fails this check.
                if (fp.HostWallId > 0 && curHost > 0 && curHost != fp.HostWallId)
                {
                    result.Status = ChainStatus.StaleHostChanged;
                    result.Details.Add(new StaleOpeningDetail
                    {
                        OpeningElementId = fp.ElementId,
                        Status = "StaleHostChanged",
                        StoredXyz = stored,
                        CurrentXyz = current
                    });
                    result.Message = "Host changed ElementId=" + fp.ElementId;
                    return result;
                }
            }

            result.Status = ChainStatus.Current;
            result.Message = "Fingerprint matches current model.";
            return result;
        }
        #endregion

        #region Deletion and finishing

        /// <summary>
        /// Removes only elements that are still Dimension or DetailCurve; other element kinds under
        /// the stored ids are left alone, and the count includes only deletions that succeeded.
        /// </summary>
        public static int DeleteAiChain(Document doc, ChainRecord record)
        {
            if (doc == null || record == null) return 0;
            int deleted = 0;
            var ids = new HashSet<long>();
            // The set drops ids listed twice or in both lists, so no element is deleted twice.
            if (record.DimensionIds != null)
                for (int i = 0; i < record.DimensionIds.Count; i++) ids.Add(record.DimensionIds[i]);
            if (record.HelperIds != null)
                for (int i = 0; i < record.HelperIds.Count; i++) ids.Add(record.HelperIds[i]);

            var toDelete = new List<ElementId>();
            foreach (long val in ids)
            {
                Element e = doc.GetElement(GalroLiaElementIdCompat.Create(val));
                if (e == null || !e.IsValidObject) continue;
                if (e is Dimension || e is DetailCurve)
                    toDelete.Add(e.Id);
            }

            for (int i = 0; i < toDelete.Count; i++)
            {
                try
                {
                    doc.Delete(toDelete[i]);
                    deleted++;
                }
                catch { }
            }

            // The stored record is removed even when some elements could not be deleted, so
            // afterwards the chain no longer appears in LoadChainsForPlan.
            DeleteDataStorage(doc, record);
            return deleted;
        }

        /// <summary>
        /// Deletes every stored chain for the plan, with nothing protected, and returns the total
        /// number of elements removed.
        /// </summary>
        public static int DeletePluginOwnedChainsForPlan(Document doc, ViewPlan plan, StringBuilder log)
        {
            if (doc == null || plan == null) return 0;
            var prior = LoadChainsForPlan(doc, GalroLiaElementIdCompat.GetValue(plan.Id));
            return DeletePriorChainsExcluding(doc, prior, null, log);
        }

        /// <summary>
        /// protectIds lets callers keep elements that a new chain reuses; protected elements
        /// survive, but each prior record's DataStorage is still deleted.
        /// </summary>
        public static int DeletePriorChainsExcluding(
            Document doc,
            List<ChainRecord> priorRecords,
            HashSet<long> protectIds,
            StringBuilder log)
        {
            if (doc == null || priorRecords == null || priorRecords.Count == 0) return 0;
            int total = 0;
            for (int i = 0; i < priorRecords.Count; i++)
            {
                ChainRecord r = priorRecords[i];
                if (r == null) continue;
                int d = DeletePriorChainElements(doc, r, protectIds);
                total += d;
                if (log != null)
                    log.AppendLine("Deleted prior plugin FullStack V5 Auto chain side=" + (r.SideName ?? "?") + " elements=" + d + " chainId=" + r.ChainId);
            }
            return total;
        }

        /// <summary>
        /// Same path as DeleteAiChain, except that ids in protectIds are never looked up or
        /// deleted.
        /// </summary>
        private static int DeletePriorChainElements(Document doc, ChainRecord record, HashSet<long> protectIds)
        {
            if (doc == null || record == null) return 0;
            int deleted = 0;
            var ids = new HashSet<long>();
            if (record.DimensionIds != null)
                for (int i = 0; i < record.DimensionIds.Count; i++) ids.Add(record.DimensionIds[i]);
            if (record.HelperIds != null)
                for (int i = 0; i < record.HelperIds.Count; i++) ids.Add(record.HelperIds[i]);

            var toDelete = new List<ElementId>();
            foreach (long val in ids)
            {
                if (protectIds != null && protectIds.Contains(val))
                    continue;
                Element e = doc.GetElement(GalroLiaElementIdCompat.Create(val));
                if (e == null || !e.IsValidObject) continue;
                if (e is Dimension || e is DetailCurve)
                    toDelete.Add(e.Id);
            }

            for (int i = 0; i < toDelete.Count; i++)
            {
                try
                {
                    doc.Delete(toDelete[i]);
                    deleted++;
                }
                catch { }
            }

            DeleteDataStorage(doc, record);
            return deleted;
        }
        #endregion

        #region Opening discovery from dimensions

        /// <summary>
        /// Returns one fingerprint per distinct referenced element that is a Door, Window or
        /// CurtainWall; any error while reading references returns the openings collected so far.
        /// </summary>
        public static List<OpeningFingerprint> CollectOpeningsFromDimension(Document doc, ElementId dimensionId)
        {
            var results = new List<OpeningFingerprint>();
            if (doc == null || dimensionId == null || dimensionId == ElementId.InvalidElementId) return results;

            Dimension dim = doc.GetElement(dimensionId) as Dimension;
            if (dim == null || !dim.IsValidObject) return results;

            var seen = new HashSet<long>();
            try
            {
                ReferenceArray refs = dim.References;
                if (refs == null) return results;
                foreach (Reference r in refs)
                {
                    if (r == null || r.ElementId == null)
                        continue;
                    long id = GalroLiaElementIdCompat.GetValue(r.ElementId);
                    // A dimension can reference the same element through several references;
                    // HashSet.Add returns false for repeats, so each element appears only once.
                    if (!seen.Add(id)) continue;

                    Element e = doc.GetElement(r.ElementId);
                    if (e == null || !e.IsValidObject) continue;
                    string cat = ClassifyOpeningCategory(e);
                    if (!IsOpeningCategoryName(cat) &&
                        !string.Equals(cat, "CurtainWall", StringComparison.OrdinalIgnoreCase))
                        continue;

                    // The width is the 3D diagonal of the bounding box: a 3 × 0.5 × 7 ft box gives
                    // √(9 + 0.25 + 49) ≈ 7.63 ft, and it stays 0 when there is no box.
                    double width = 0.0;
                    try
                    {
                        BoundingBoxXYZ bb = e.get_BoundingBox(null);
                        if (bb != null)
                            width = bb.Max.DistanceTo(bb.Min);
                    }
                    catch { }

                    OpeningFingerprint fp = BuildOpeningFingerprint(e, GalroLiaElementIdCompat.Create(GetHostWallId(e)), width);
                    results.Add(fp);
                }
            }
            catch { }
            return results;
        }
        #endregion

        #region Regeneration

        /// <summary>
        /// Returns the count from deleting the plan's stored chains.
        /// </summary>
        public static int RegenerateFromCurrentModel(Document doc, ViewPlan plan, StringBuilder log)
        {
            return DeletePluginOwnedChainsForPlan(doc, plan, log);
        }
        #endregion

        #region Public helpers used by Full Stack Auto

        public static ChainCheckResult CheckChainStatus(Document doc, ChainRecord record)
        {
            return EvaluateChain(doc, record);
        }

        /// <summary>
        /// Fills in a missing ChainId (32 hex digits, no dashes) and CreatedUtc (round-trip "o"
        /// format), and stamps the current SchemaVersion before serializing, so the caller's record
        /// is changed in place.
        /// </summary>
        public static void SaveChain(Document doc, ChainRecord record)
        {
            if (doc == null || record == null) return;
            if (string.IsNullOrEmpty(record.ChainId))
                record.ChainId = Guid.NewGuid().ToString("N");
            if (string.IsNullOrEmpty(record.CreatedUtc))
                record.CreatedUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            record.SchemaVersion = SchemaVersion;

            Schema schema = GetOrCreateSchema();
            Field fld = schema.GetField(PayloadFieldName);
            string json = JsonConvert.SerializeObject(record);

            // An existing storage for this ChainId is reused, so saving again replaces its entity
            // instead of adding a second record.
            DataStorage ds = FindDataStorage(doc, record.ChainId);
            if (ds == null)
            {
                ds = DataStorage.Create(doc);
                // The name uses up to the first eight characters of ChainId; a failure to set the
                // name leaves the storage unnamed without stopping the save.
                try { ds.Name = DsNameTemplate + " — " + (record.SideName ?? "Side") + " — " + record.ChainId.Substring(0, Math.Min(8, record.ChainId.Length)); }
                catch { }
            }

            Entity entity = new Entity(schema);
            entity.Set(fld, json ?? "");
            ds.SetEntity(entity);
        }

        /// <summary>
        /// A planViewId of 0 disables the plan filter and returns every stored chain in the
        /// document; payloads that cannot be parsed are skipped, and any other error returns what
        /// was read so far.
        /// </summary>
        public static List<ChainRecord> LoadChainsForPlan(Document doc, long planViewId)
        {
            var result = new List<ChainRecord>();
            if (doc == null) return result;
            try
            {
                Schema schema = Schema.Lookup(SchemaGuid);
                // Lookup returns null when no chain has ever been saved in this session's schema
                // registry, which yields an empty list.
                if (schema == null) return result;
                Field fld = schema.GetField(PayloadFieldName);
                var storages = new FilteredElementCollector(doc).OfClass(typeof(DataStorage)).ToElements();
                for (int i = 0; i < storages.Count; i++)
                {
                    DataStorage ds = storages[i] as DataStorage;
                    if (ds == null) continue;
                    Entity entity = ds.GetEntity(schema);
                    if (entity == null || !entity.IsValid()) continue;
                    string json = entity.Get<string>(fld);
                    if (string.IsNullOrEmpty(json)) continue;
                    ChainRecord rec = null;
                    try { rec = JsonConvert.DeserializeObject<ChainRecord>(json); }
                    catch { rec = null; }
                    if (rec == null) continue;
                    if (planViewId != 0 && rec.PlanViewId != planViewId) continue;
                    result.Add(rec);
                }
            }
            catch { }
            return result;
        }
        #endregion

        #region Builders

        /// <summary>
        /// A null element gives an empty fingerprint with id 0; coordinates stay 0 when no location
        /// is found, and TypeName stays null when the type cannot be read.
        /// </summary>
        public static OpeningFingerprint BuildOpeningFingerprint(Element e, ElementId hostWallId, double widthFt)
        {
            OpeningFingerprint fp = new OpeningFingerprint();
            if (e == null) return fp;
            fp.ElementId = GalroLiaElementIdCompat.GetValue(e.Id);
            fp.Category = ClassifyOpeningCategory(e);
            fp.HostWallId = hostWallId != null ? GalroLiaElementIdCompat.GetValue(hostWallId) : 0;
            XYZ loc = GetElementLocation(e);
            if (loc != null)
            {
                fp.X = loc.X;
                fp.Y = loc.Y;
                fp.Z = loc.Z;
            }
            fp.WidthFt = widthFt;
            try
            {
                ElementType et = e.Document.GetElement(e.GetTypeId()) as ElementType;
                if (et != null) fp.TypeName = et.Name ?? "";
            }
            catch { }
            return fp;
        }

        /// <summary>
        /// Curtain walls count toward "Source openings" but in neither the door nor the window
        /// count, so those two can add up to less than the total.
        /// </summary>
        public static string BuildSafetyLog(ChainRecord record, ChainStatus status)
        {
            var sb = new StringBuilder();
            sb.AppendLine("FULLSTACK SAFETY");
            if (record == null)
            {
                sb.AppendLine("Chain Id: (none)");
                sb.AppendLine("Fingerprint stored: No");
                sb.AppendLine("Safety state: " + status);
                return sb.ToString();
            }

            int doors = 0, windows = 0;
            if (record.Openings != null)
            {
                for (int i = 0; i < record.Openings.Count; i++)
                {
                    OpeningFingerprint f = record.Openings[i];
                    if (f == null) continue;
                    if (string.Equals(f.Category, "Door", StringComparison.OrdinalIgnoreCase)) doors++;
                    else if (string.Equals(f.Category, "Window", StringComparison.OrdinalIgnoreCase)) windows++;
                }
            }

            sb.AppendLine("Chain Id: " + record.ChainId);
            sb.AppendLine("Source Plan: " + record.PlanName);
            sb.AppendLine("Side: " + record.SideName);
            sb.AppendLine("Source openings: " + (record.Openings != null ? record.Openings.Count : 0));
            sb.AppendLine("Doors: " + doors);
            sb.AppendLine("Windows: " + windows);
            sb.AppendLine("Stored AI dimensions: " + (record.DimensionIds != null ? record.DimensionIds.Count : 0));
            sb.AppendLine("Stored helper elements: " + (record.HelperIds != null ? record.HelperIds.Count : 0));
            sb.AppendLine("Fingerprint stored: Yes");
            sb.AppendLine("Safety state: " + status);
            return sb.ToString();
        }

        public static string CompletionSafetyReminder
        {
            get
            {
                return "GALROLIA dimensions generated successfully.\n" +
                       "If doors or windows are moved, added or deleted, rerun FullStack V5 Auto\n" +
                       "before issuing drawings.";
            }
        }
        #endregion

        #region Internal helpers

        /// <summary>
        /// Finish registers the schema, so later Lookup calls in the session return it; string is
        /// the only field, so the whole record lives in one JSON value.
        /// </summary>
        private static Schema GetOrCreateSchema()
        {
            Schema existing = Schema.Lookup(SchemaGuid);
            if (existing != null) return existing;
            SchemaBuilder sb = new SchemaBuilder(SchemaGuid);
            sb.SetSchemaName(SchemaNameLiteral);
            sb.SetReadAccessLevel(AccessLevel.Public);
            sb.SetWriteAccessLevel(AccessLevel.Public);
            sb.SetVendorId("RAIP");
            sb.AddSimpleField(PayloadFieldName, typeof(string));
            return sb.Finish();
        }

        /// <summary>
        /// Matches by searching the JSON for the chain id as a case-insensitive substring rather
        /// than by parsing it, and returns the first storage that contains it.
        /// </summary>
        private static DataStorage FindDataStorage(Document doc, string chainId)
        {
            if (doc == null || string.IsNullOrEmpty(chainId)) return null;
            Schema schema = Schema.Lookup(SchemaGuid);
            if (schema == null) return null;
            Field fld = schema.GetField(PayloadFieldName);
            var storages = new FilteredElementCollector(doc).OfClass(typeof(DataStorage)).ToElements();
            for (int i = 0; i < storages.Count; i++)
            {
                DataStorage ds = storages[i] as DataStorage;
                if (ds == null) continue;
                Entity entity = ds.GetEntity(schema);
                if (entity == null || !entity.IsValid()) continue;
                string json = entity.Get<string>(fld);
                if (string.IsNullOrEmpty(json)) continue;
                if (json.IndexOf(chainId, StringComparison.OrdinalIgnoreCase) >= 0)
                    return ds;
            }
            return null;
        }

        /// <summary>
        /// Records without a ChainId are never saved under one, so there is nothing to find and the
        /// method returns.
        /// </summary>
        private static void DeleteDataStorage(Document doc, ChainRecord record)
        {
            if (doc == null || record == null || string.IsNullOrEmpty(record.ChainId)) return;
            DataStorage ds = FindDataStorage(doc, record.ChainId);
            if (ds != null)
            {
                try { doc.Delete(ds.Id); }
                catch { }
            }
        }

        private static bool IsOpeningCategoryName(string category)
        {
            return string.Equals(category, "Door", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(category, "Window", StringComparison.OrdinalIgnoreCase);
        }

        public static string ClassifyOpeningCategory(Element e)
        {
            if (e == null || e.Category == null) return "Other";
            // The category id value is cast straight to BuiltInCategory, so only built-in Doors
            // and Windows categories match; curtain walls are recognized through their wall type
            // instead.
            BuiltInCategory bic = (BuiltInCategory)(int)GalroLiaElementIdCompat.GetValue(e.Category.Id);
            if (bic == BuiltInCategory.OST_Doors) return "Door";
            if (bic == BuiltInCategory.OST_Windows) return "Window";
            Wall wall = e as Wall;
            if (wall != null)
            {
                try
                {
                    if (wall.WallType != null && wall.WallType.Kind == WallKind.Curtain)
                        return "CurtainWall";
                }
                catch { }
            }
            return "Other";
        }

        /// <summary>
        /// Tries a location point, then the midpoint of a location curve, then the bounding-box
        /// centre; for example, a curve from (0,0,0) to (10,0,0) gives (5,0,0), and null means all
        /// three failed.
        /// </summary>
        public static XYZ GetElementLocation(Element e)
        {
            if (e == null) return null;
            try
            {
                LocationPoint lp = e.Location as LocationPoint;
                if (lp != null && lp.Point != null) return lp.Point;
            }
            catch { }
            try
            {
                LocationCurve lc = e.Location as LocationCurve;
                if (lc != null && lc.Curve != null)
                {
                    XYZ p0 = lc.Curve.GetEndPoint(0);
                    XYZ p1 = lc.Curve.GetEndPoint(1);
                    return (p0 + p1) * 0.5;
                }
            }
            catch { }
            try
            {
                BoundingBoxXYZ bb = e.get_BoundingBox(null);
                if (bb != null)
                    return (bb.Min + bb.Max) * 0.5;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Only family instances have a host here; walls and other elements return 0, which
        /// EvaluateChain reads as "no host to compare".
        /// </summary>
        public static long GetHostWallId(Element e)
        {
            FamilyInstance fi = e as FamilyInstance;
            if (fi == null) return 0;
            try
            {
                if (fi.Host != null)
                    return GalroLiaElementIdCompat.GetValue(fi.Host.Id);
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Uses invariant culture and up to three decimals, so (1.23456, 2, 0.5) becomes "(1.235,
        /// 2, 0.5)".
        /// </summary>
        private static string FormatXyz(XYZ p)
        {
            if (p == null) return "(null)";
            return "(" + p.X.ToString("0.###", CultureInfo.InvariantCulture) + ", " +
                   p.Y.ToString("0.###", CultureInfo.InvariantCulture) + ", " +
                   p.Z.ToString("0.###", CultureInfo.InvariantCulture) + ")";
        }
        #endregion
    }
}
