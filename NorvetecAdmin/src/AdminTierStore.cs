/*
 * Keeps one record per stable player id, holding the raw tier text, a schema version and the UTC
 * time it was set. Reads turn a missing record or any load error into None. Writes log failures
 * and swallow them, so neither call throws into the admin handlers.
 */
using System;
using BepInEx.Logging;
using Norvetec.Core.Persistence;

namespace Norvetec.Admin
{
    public class AdminTierRecord : ISchemaVersioned
    {
        public int SchemaVersion { get; set; }
        public string StablePlayerIdValue { get; set; }
        public string Tier { get; set; }
        public DateTime SetAtUtc { get; set; }
    }

    public static class AdminTierStore
    {
        public const int CurrentSchemaVersion = 1;

        public static AdminTier GetTier(IPersistentStore<AdminTierRecord> store, string stablePlayerId)
        {
            try
            {
                AdminTierRecord record = store.Load(stablePlayerId);
                // The tier is kept as text and parsed on every read, so a stored value that is not
                // a known tier reads as None.
                return record == null ? AdminTier.None : AdminTierParser.Parse(record.Tier);
            }
            catch (Exception) { return AdminTier.None; }
        }

        public static void SetTier(IPersistentStore<AdminTierRecord> store, string stablePlayerId, string tier,
            DateTime nowUtc, ManualLogSource log)
        {
            try
            {
                AdminTierRecord record = new AdminTierRecord
                {
                    SchemaVersion = CurrentSchemaVersion,
                    StablePlayerIdValue = stablePlayerId,
                    Tier = tier ?? string.Empty,
                    SetAtUtc = nowUtc
                };
                store.Save(stablePlayerId, record);
            }
            catch (Exception e)
            {
                if (log != null) log.LogWarning("[Admin] Failed to save admin tier for " + stablePlayerId + ": " + e.Message);
            }
        }
    }
}
