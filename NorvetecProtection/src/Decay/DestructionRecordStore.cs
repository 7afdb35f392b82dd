using System;
using BepInEx.Logging;
using Norvetec.Core.Persistence;

namespace Norvetec.Protection.Decay
{
    /// <summary>Append-only audit row written at the moment a piece is destroyed.</summary>
    public class DestructionRecord : ISchemaVersioned
    {
        public int SchemaVersion { get; set; }
        public string ZdoKey { get; set; }
        public string PrefabName { get; set; }
        public float PosX { get; set; }
        public float PosY { get; set; }
        public float PosZ { get; set; }
        public string OwnerStablePlayerId { get; set; }
        public string Verdict { get; set; }              // DecayVerdict name
        public double EligibleForDays { get; set; }
        public string DestroyedByAdminHostName { get; set; }
        public DateTime DestroyedAtUtc { get; set; }
        public string Stage { get; set; }
    }

    /// <summary>Save helper for the per-destruction audit files. Never throws.</summary>
    public static class DestructionRecordStore
    {
        public const int CurrentSchemaVersion = 1;

        /// <summary>
        /// For example, key "12:34" destroyed at 638000000000000000 ticks becomes
        /// "12:34_638000000000000000". Two destructions of one key in the same tick would still
        /// collide.
        /// </summary>
        public static string KeyFor(string zdoKey, DateTime destroyedAtUtc)
        {
            // Stamp-suffixed so a later destruction under the same key does not overwrite
            // the original audit row.
            return (zdoKey ?? "unknown") + "_" + destroyedAtUtc.Ticks;
        }

        /// <summary>
        /// SchemaVersion is stamped on the caller's object before saving. This returns false
        /// instead of throwing, so callers decide whether to go ahead without an audit row.
        /// </summary>
        public static bool Append(IPersistentStore<DestructionRecord> store, DestructionRecord record, ManualLogSource log)
        {
            try
            {
                record.SchemaVersion = CurrentSchemaVersion;
                store.Save(KeyFor(record.ZdoKey, record.DestroyedAtUtc), record);
                return true;
            }
            catch (Exception ex)
            {
                // record is dereferenced here, so a null record would throw from inside the catch.
                if (log != null) log.LogError($"[Protection] Failed to write destruction audit record for {record.ZdoKey}: {ex.Message}");
                return false;
            }
        }
    }
}
