/*
 * Persists one JSON record per facade dimension chain in its own DataStorage element, under a
 * single extensible-storage schema whose only field holds the serialized ChainRecord. SaveChain
 * creates or overwrites a chain's storage, looking it up by ChainId. LoadChainsForPlan reads back
 * every record for one plan view. DeletePriorChainsExcluding takes those records, deletes the
 * dimensions and detail curves they list apart from protected ids, and then removes each record's
 * storage. Lookups scan every DataStorage in the document and deserialize its payload, and saving
 * or deleting changes the document, so those calls need an open Revit transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Newtonsoft.Json;

namespace RevitAIPlugin.Shared
{
    /// <summary>
    /// DataStorage records of facade dimension chains: the dimensions and helper curves created
    /// for each plan side and facade group.
    /// </summary>
    public static class FacadeDimePreflight
    {
        /// <summary>
        /// Stamped into every saved record; the reader does not compare it, so records carrying
        /// another value still load.
        /// </summary>
        public const string SchemaVersion = "1";
        /// <summary>
        /// Written to CommandOwner on each save; like SchemaVersion it is not checked when records
        /// are read back.
        /// </summary>
        public const string CommandOwnerId = "GALROLIA_FACADE_DIME";
        /// <summary>
        /// Serialized whole by Newtonsoft.Json into one string field, so fields can be added here
        /// without changing the storage schema; members missing from older JSON keep their defaults
        /// when read.
        /// </summary>
        public sealed class ChainRecord
        {
            /// <summary>
            /// Key used to find a chain's DataStorage, compared ignoring case; SaveChain fills it
            /// with a 32-character hex GUID when empty.
            /// </summary>
            public string ChainId;
            /// <summary>
            /// Plan view element id as a long; LoadChainsForPlan returns only records whose value
            /// matches exactly.
            /// </summary>
            public long PlanViewId;
            public string PlanName;
            public string SideName;
            public string GroupLabel;
            public int ComponentId;
            public int FacadeGroupId;
            public string Role;
            /// <summary>
            /// Ids of elements to remove when the chain is replaced; an id present in both this
            /// list and HelperIds is deleted once.
            /// </summary>
            public List<long> DimensionIds = new List<long>();
            public List<long> HelperIds = new List<long>();
            public List<FullStackV5Preflight.OpeningFingerprint> Openings = new List<FullStackV5Preflight.OpeningFingerprint>();
            /// <summary>
            /// Round-trip ("o") UTC timestamp set on the first save and kept on later saves of the
            /// same record.
            /// </summary>
            public string CreatedUtc;
            public string DocumentTitle;
            public string SchemaVersion = FacadeDimePreflight.SchemaVersion;
            public string CommandOwner = CommandOwnerId;
        }

        /// <summary>
        /// Fixed schema identity: Schema.Lookup finds records by this GUID, so changing it would
        /// leave records saved under the old GUID unreadable by this class.
        /// </summary>
        private static readonly Guid ChainSchemaGuid = new Guid("C8F5E2B1-4D6A-4F3C-8B92-7E1A3D9F6C28");

        private const string ChainSchemaName = "GALROLIA_FacadeDimeChain";
        private const string ChainFieldPayload = "PayloadJson";
        /// <summary>
        /// Prefix of the DataStorage element name, set only when the storage is created.
        /// </summary>
        private const string ChainProperty = "GALROLIA Facade Dime Chain";

        /// <summary>
        /// Returns the records whose PlanViewId equals planViewId, in collector order; the list is
        /// empty when doc is null or no schema with this GUID is registered.
        /// </summary>
        public static List<ChainRecord> LoadChainsForPlan(Document doc, long planViewId)
        {
            List<ChainRecord> results = new List<ChainRecord>();
            if (doc == null)
                return results;

            try
            {
                Schema schema = Schema.Lookup(ChainSchemaGuid);
                if (schema == null)
                    return results;
                Field payloadField = schema.GetField(ChainFieldPayload);

                // Every DataStorage is read, including those belonging to other schemas; GetEntity
                // filters them out below.
                IList<Element> storages = new FilteredElementCollector(doc).OfClass(typeof(DataStorage)).ToElements();
                for (int i = 0; i < storages.Count; i++)
                {
                    DataStorage ds = storages[i] as DataStorage;
                    if (ds == null)
                        continue;
                    Entity entity = ds.GetEntity(schema);
                    // A storage without an entity of this schema yields an invalid entity and is
                    // skipped.
                    if (!entity.IsValid())
                        continue;
                    string json = entity.Get<string>(payloadField);
                    if (string.IsNullOrEmpty(json))
                        continue;
                    // If one payload fails to deserialize, the exception ends the whole scan and
                    // the records already collected are returned.
                    ChainRecord record = JsonConvert.DeserializeObject<ChainRecord>(json);
                    if (record == null || record.PlanViewId != planViewId)
                        continue;
                    results.Add(record);
                }
            }
            catch
            {
                // No records is the safe fallback.
            }

            return results;
        }

        /// <summary>
        /// Deletes the dimensions and helper curves recorded in <paramref name="priorRecords"/>,
        /// skipping ids in <paramref name="protectIds"/>, and removes each chain's storage record.
        /// </summary>
        public static int DeletePriorChainsExcluding(
            Document doc,
            List<ChainRecord> priorRecords,
            HashSet<long> protectIds,
            StringBuilder log)
        {
            if (doc == null || priorRecords == null || priorRecords.Count == 0)
                return 0;

            // protectIds may be null, in which case nothing is protected; the total returned is
            // the sum of the per-record deletion counts.
            int deletedElements = 0;
            for (int i = 0; i < priorRecords.Count; i++)
            {
                ChainRecord prior = priorRecords[i];
                if (prior == null)
                    continue;

                // Each record deletes its members and then its own storage before the next record
                // is processed, so a record's storage is removed even when some of its members
                // were protected and left in place.
                int count = DeletePriorChainMembers(doc, prior, protectIds);
                deletedElements += count;

                // One line per non-null record, e.g. side=North group=C1-F2-N elements=3
                // chainId=…; a null SideName prints "?".
                if (log != null)
                {
                    log.AppendLine(
                        "Deleted prior Facade Dime chain side=" + (prior.SideName ?? "?")
                        + " group=" + prior.GroupLabel
                        + " elements=" + count
                        + " chainId=" + prior.ChainId);
                }
            }

            return deletedElements;
        }

        /// <summary>
        /// Unions both id lists into a set, drops protected ids, missing elements and anything not
        /// a Dimension or DetailCurve, deletes the rest one by one, then removes the chain's
        /// storage. Example: DimensionIds {10, 11}, HelperIds {11, 12}, protectIds {12} gives the
        /// set {10, 11, 12}; 12 is skipped, so at most 2 deletions.
        /// </summary>
        private static int DeletePriorChainMembers(Document doc, ChainRecord prior, HashSet<long> protectIds)
        {
            if (doc == null || prior == null)
                return 0;

            int deletedElements = 0;

            HashSet<long> memberized = new HashSet<long>();
            if (prior.DimensionIds != null)
            {
                for (int i = 0; i < prior.DimensionIds.Count; i++)
                {
                    memberized.Add(prior.DimensionIds[i]);
                }
            }
            if (prior.HelperIds != null)
            {
                for (int i = 0; i < prior.HelperIds.Count; i++)
                {
                    memberized.Add(prior.HelperIds[i]);
                }
            }

            // Ids are collected before anything is deleted, so every type check sees the document
            // as it was before this chain's deletions.
            List<ElementId> toDelete = new List<ElementId>();
            foreach (long id in memberized)
            {
                if (protectIds != null && protectIds.Contains(id))
                    continue;
                Element el = doc.GetElement(GalroLiaElementIdCompat.Create(id));
                if (el == null || !el.IsValidObject)
                    continue;
                // Only dimensions and detail curves are deleted.
                if (el is Dimension || el is DetailCurve)
                    toDelete.Add(el.Id);
            }

            // Revit may remove dependent elements along with a deleted one; if a later Delete
            // throws, for example because its element is already gone, it is skipped without
            // counting, so the result counts successful Delete calls rather than every element
            // removed.
            for (int i = 0; i < toDelete.Count; i++)
            {
                try
                {
                    doc.Delete(toDelete[i]);
                    deletedElements++;
                }
                catch
                {
                    // slot may already be gone
                }
            }

            // Runs regardless of the outcome above, including when every member was protected or
            // already missing.
            DeleteChainRecord(doc, prior);
            return deletedElements;
        }

        /// <summary>
        /// Does nothing for a record without ChainId, since the storage can only be found by that
        /// key; a failing Delete is swallowed.
        /// </summary>
        private static void DeleteChainRecord(Document doc, ChainRecord record)
        {
            if (doc == null || record == null || string.IsNullOrEmpty(record.ChainId))
                return;
            DataStorage storage = FindChainStorage(doc, record.ChainId);
            if (storage == null)
                return;
            try
            {
                doc.Delete(storage.Id);
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Returns the first DataStorage whose payload ChainId equals chainId ignoring case, or
        /// null when none matches, the schema is not registered, or any exception occurs during the
        /// scan.
        /// </summary>
        private static DataStorage FindChainStorage(Document doc, string chainId)
        {
            if (doc == null || string.IsNullOrEmpty(chainId))
                return null;
            try
            {
                Schema schema = Schema.Lookup(ChainSchemaGuid);
                if (schema == null)
                    return null;
                Field payloadField = schema.GetField(ChainFieldPayload);
                IList<Element> storages = new FilteredElementCollector(doc).OfClass(typeof(DataStorage)).ToElements();
                for (int i = 0; i < storages.Count; i++)
                {
                    DataStorage ds = storages[i] as DataStorage;
                    if (ds == null)
                        continue;
                    Entity entity = ds.GetEntity(schema);
                    if (!entity.IsValid())
                        continue;
                    string json = entity.Get<string>(payloadField);
                    if (string.IsNullOrEmpty(json))
                        continue;
                    ChainRecord r = JsonConvert.DeserializeObject<ChainRecord>(json);
                    if (r != null && string.Equals(r.ChainId, chainId, StringComparison.OrdinalIgnoreCase))
                        return ds;
                }
            }
            catch
            {
                // ignore
            }
            return null;
        }

        /// <summary>
        /// Fills in ChainId and CreatedUtc on the caller's own record when empty and forces
        /// SchemaVersion and CommandOwner. It then writes the JSON into the chain's existing
        /// storage or a new one, so saving the same ChainId twice updates one element instead of
        /// adding another.
        /// </summary>
        public static void SaveChain(Document doc, ChainRecord record)
        {
            if (doc == null || record == null)
                return;
            if (string.IsNullOrEmpty(record.ChainId))
                record.ChainId = Guid.NewGuid().ToString("N");
            if (string.IsNullOrEmpty(record.CreatedUtc))
                record.CreatedUtc = DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
            record.SchemaVersion = SchemaVersion;
            record.CommandOwner = CommandOwnerId;

            Schema schema = GetOrCreateChainSchema();
            Field payloadField = schema.GetField(ChainFieldPayload);
            string json = JsonConvert.SerializeObject(record);

            DataStorage storage = FindChainStorage(doc, record.ChainId);
            if (storage == null)
            {
                storage = DataStorage.Create(doc);
                // The name is cosmetic; e.g. SideName "North" and a ChainId beginning 3f2a9c1b
                // give "GALROLIA Facade Dime Chain — North — 3f2a9c1b". A failure to set it is
                // ignored and the storage is still used.
                try { storage.Name = ChainProperty + " — " + (record.SideName ?? "Side") + " — " + record.ChainId.Substring(0, Math.Min(8, record.ChainId.Length)); }
                catch { }
            }

            // A new entity replaces any entity of this schema already on the storage, which is how
            // an existing chain is overwritten.
            Entity entity = new Entity(schema);
            entity.Set<string>(payloadField, json ?? "");
            storage.SetEntity(entity);
        }

        /// <summary>
        /// Reuses the registered schema when present; otherwise builds one with a single string
        /// field that any add-in may read and write.
        /// </summary>
        private static Schema GetOrCreateChainSchema()
        {
            Schema existing = Schema.Lookup(ChainSchemaGuid);
            if (existing != null)
                return existing;

            SchemaBuilder builder = new SchemaBuilder(ChainSchemaGuid);
            builder.SetSchemaName(ChainSchemaName);
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.AddSimpleField(ChainFieldPayload, typeof(string));
            return builder.Finish();
        }
    }
}
