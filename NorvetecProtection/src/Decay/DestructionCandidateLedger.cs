using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Norvetec.Core.Persistence;
using Norvetec.Protection.Census;

namespace Norvetec.Protection.Decay
{
    /// <summary>One piece that has been a candidate across at least one sweep.</summary>
    public class DestructionCandidateEntry
    {
        /// <summary>
        /// This key is also the ledger dictionary key. It has the form "userID:id" as built by
        /// PieceCensus.
        /// </summary>
        public string ZdoKey;
        public string PrefabName;
        public float PosX, PosY, PosZ;
        /// <summary>
        /// Reconcile matches on this value, so an entry is only ever forgotten by a sweep for the
        /// same owner key it was flagged under.
        /// </summary>
        public string OwnerStablePlayerId;  // frozen at flag time
        public DateTime FirstFlaggedUtc;
        public DateTime LastConfirmedUtc;
    }

    /// <summary>Single-key persisted ledger tracking every candidate since the last reconcile.</summary>
    public class DestructionCandidateLedgerRecord : ISchemaVersioned
    {
        public int SchemaVersion { get; set; }
        public DateTime LastSweepUtc { get; set; }
        public Dictionary<string, DestructionCandidateEntry> Candidates { get; set; }
                = new Dictionary<string, DestructionCandidateEntry>();
    }

    /// <summary>Load / save / reconcile helpers for the candidate ledger.</summary>
    public static class DestructionCandidateStore
    {
        public const int CurrentSchemaVersion = 1;
        public const string Key = "candidates";

        /// <summary>
        /// A load failure or missing record both give an empty ledger. The next Save then replaces
        /// whatever was stored, so candidates in an unreadable ledger are lost.
        /// </summary>
        public static DestructionCandidateLedgerRecord LoadOrEmpty(IPersistentStore<DestructionCandidateLedgerRecord> store)
        {
            try
            {
                var rec = store.Load(Key);
                if (rec != null) return rec;
            }
            catch (Exception) { }

            return new DestructionCandidateLedgerRecord
            {
                SchemaVersion = CurrentSchemaVersion,
                LastSweepUtc = DateTime.UtcNow
            };
        }

        public static void Save(IPersistentStore<DestructionCandidateLedgerRecord> store, DestructionCandidateLedgerRecord rec, ManualLogSource log)
        {
            try
            {
                rec.SchemaVersion = CurrentSchemaVersion;
                // LastSweepUtc records the save time, not the sweep time passed to Reconcile.
                rec.LastSweepUtc = DateTime.UtcNow;
                store.Save(Key, rec);
            }
            catch (Exception ex)
            {
                if (log != null) log.LogError("[Protection] Failed to save destruction-candidate ledger: " + ex.Message);
            }
        }

        /// <summary>
        /// Update the ledger with the latest sweep's output and forget candidates that
        /// escaped. Reconciliation rules:
        /// - observation present + already in ledger: LastConfirmedUtc advanced (FirstFlaggedUtc preserved);
        /// - observation present + not in ledger: added with FirstFlagged = LastConfirmed = sweepAt;
        /// - ledger entry with same owner but NOT in this sweep: removed. Entries whose owner differs
        ///   are left alone.
        /// </summary>
        public static void Reconcile(
            DestructionCandidateLedgerRecord rec,
            string ownerStablePlayerId,
            IEnumerable<PieceObservation> currentCandidates,
            DateTime nowUtc)
        {
            // This method is called once per owner. Each call touches only that owner's entries
            // plus any keys seen in the current list.
            if (rec.Candidates == null) rec.Candidates = new Dictionary<string, DestructionCandidateEntry>();

            var seenInSweep = new HashSet<string>();
            if (currentCandidates != null)
            {
                foreach (var p in currentCandidates)
                {
                    if (p == null || string.IsNullOrEmpty(p.ZdoKey)) continue;
                    seenInSweep.Add(p.ZdoKey);

                    DestructionCandidateEntry entry;
                    // If a key is already held under another owner, the entry keeps its old
                    // OwnerStablePlayerId and FirstFlaggedUtc. Only the confirmation time,
                    // position and prefab are refreshed.
                    if (!rec.Candidates.TryGetValue(p.ZdoKey, out entry))
                    {
                        entry = new DestructionCandidateEntry
                        {
                            ZdoKey = p.ZdoKey,
                            PrefabName = p.PrefabName,
                            PosX = p.PosX, PosY = p.PosY, PosZ = p.PosZ,
                            OwnerStablePlayerId = ownerStablePlayerId,
                            FirstFlaggedUtc = nowUtc
                        };
                        rec.Candidates[p.ZdoKey] = entry;
                    }
                    // This is set for new and existing entries alike. A new entry therefore gets
                    // FirstFlagged equal to LastConfirmed, both nowUtc.
                    entry.LastConfirmedUtc = nowUtc;
                    entry.PosX = p.PosX; entry.PosY = p.PosY; entry.PosZ = p.PosZ;
                    entry.PrefabName = p.PrefabName;
                }
            }

            // Removals are collected first and applied after the loop, because removing from a
            // Dictionary while enumerating it throws.
            List<string> forget = null;
            foreach (var kv in rec.Candidates)
            {
                // Entries are compared with ordinal string equality. Because of this, a null owner
                // only ever reconciles with null-owner entries.
                if (kv.Value.OwnerStablePlayerId != ownerStablePlayerId) continue;
                if (!seenInSweep.Contains(kv.Key))
                {
                    if (forget == null) forget = new List<string>();
                    forget.Add(kv.Key);
                }
            }
            if (forget != null)
            {
                foreach (var k in forget) rec.Candidates.Remove(k);
            }
        }
    }
}
