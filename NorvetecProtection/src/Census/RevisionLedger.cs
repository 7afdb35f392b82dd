/*
 * Persists one ledger, under the single key Key, that maps each piece key to the DataRevision seen
 * in the latest sweep, which CensusAggregator reads as the previous revisions. Update folds a
 * sweep's observations into the record, and Save stamps schema and time before writing.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Norvetec.Core.Persistence;

namespace Norvetec.Protection.Census
{
    /// <summary>Single-key persisted ledger of per-piece DataRevisions from the latest sweep.</summary>
    public class RevisionLedgerRecord : ISchemaVersioned
    {
        public int      SchemaVersion { get; set; }
        public DateTime LastSweepUtc  { get; set; }
        public Dictionary<string, uint> Revisions { get; set; } = new Dictionary<string, uint>();
    }

    /// <summary>Load / save / update helpers for the revision ledger.</summary>
    public static class RevisionLedgerStore
    {
        public const int CurrentSchemaVersion = 1;
        public const string Key = "ledger";
        public const int SoftCapWarningThreshold = 200000;

        public static RevisionLedgerRecord LoadOrEmpty(IPersistentStore<RevisionLedgerRecord> store)
        {
            try
            {
                // Any load failure falls through to a fresh empty record, so the next aggregation
                // counts every keyed piece as new.
                var rec = store.Load(Key);
                if (rec != null) return rec;
            }
            catch (Exception) { }
            return new RevisionLedgerRecord { SchemaVersion = CurrentSchemaVersion, LastSweepUtc = DateTime.UtcNow };
        }

        public static void Save(IPersistentStore<RevisionLedgerRecord> store, RevisionLedgerRecord rec, ManualLogSource log)
        {
            try
            {
                // Version and time are stamped on the caller's own record before it is written.
                rec.SchemaVersion = CurrentSchemaVersion;
                rec.LastSweepUtc = DateTime.UtcNow;
                // Going over the threshold only logs; the full dictionary is still written.
                if (rec.Revisions.Count > SoftCapWarningThreshold)
                {
                    if (log != null)
                        log.LogWarning($"[Protection] Revision ledger has {rec.Revisions.Count} entries (soft cap {SoftCapWarningThreshold}) - v1 never prunes unloaded-piece entries; see KNOWN_LIMITATIONS. Still saving, not truncating.");
                }
                store.Save(Key, rec);
            }
            catch (Exception ex)
            {
                if (log != null) log.LogError($"[Protection] Failed to save revision ledger: {ex.Message}");
            }
        }

        /// <summary>
        /// Update <paramref name="rec"/> to reflect the current sweep's revisions.
        /// Diffing is the caller's job (CensusAggregator); this method only records
        /// each observed piece's revision.
        /// </summary>
        public static void Update(RevisionLedgerRecord rec, IEnumerable<PieceObservation> observations)
        {
            // Entries are only added or overwritten, never removed, so keys of pieces absent from
            // this sweep keep their old revision.
            if (rec.Revisions == null) rec.Revisions = new Dictionary<string, uint>();
            foreach (var o in observations)
            {
                // Pieces without a key are skipped, as in the aggregator, which cannot diff them
                // either.
                if (o == null || string.IsNullOrEmpty(o.ZdoKey)) continue;
                rec.Revisions[o.ZdoKey] = o.Revision;
            }
        }
    }
}
