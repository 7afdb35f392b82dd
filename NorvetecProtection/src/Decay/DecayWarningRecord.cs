/*
 * Stores one escalation record per stable player id, holding the last announced DecayVerdict by
 * name and when it was set. GetLastVerdict reads it back for DecayPolicy.IsEscalation, and
 * SetVerdict replaces the whole record after a warning goes out.
 */
using System;
using BepInEx.Logging;
using Norvetec.Core.Persistence;

namespace Norvetec.Protection.Decay
{
    /// <summary>
    /// Per-player escalation state, keyed by StablePlayerId. This record
    /// is what turns warnings into "announced once per threshold crossing".
    /// </summary>
    public class DecayWarningRecord : ISchemaVersioned
    {
        public int SchemaVersion { get; set; }
        public string StablePlayerIdValue { get; set; }
        public string LastVerdict { get; set; }   // DecayVerdict name
        public DateTime LastNotifiedUtc { get; set; }
    }

    /// <summary>Load/save helpers; never throw.</summary>
    public static class DecayWarningStore
    {
        public const int CurrentSchemaVersion = 1;

        public static DecayVerdict GetLastVerdict(IPersistentStore<DecayWarningRecord> store, string stablePlayerId)
        {
            try
            {
                var rec = store.Load(stablePlayerId);
                // A missing record, an empty or unparsable name, or any store failure reads as
                // None, so any verdict above None then counts as an escalation.
                if (rec == null || string.IsNullOrEmpty(rec.LastVerdict))
                    return DecayVerdict.None;
                DecayVerdict verdict;
                // The name written by SetVerdict, such as "Warn80", parses back to Warn80.
                return Enum.TryParse(rec.LastVerdict, out verdict) ? verdict : DecayVerdict.None;
            }
            catch (Exception) { return DecayVerdict.None; }
        }

        public static void SetVerdict(IPersistentStore<DecayWarningRecord> store, string stablePlayerId,
            DecayVerdict verdict, DateTime nowUtc, ManualLogSource log)
        {
            try
            {
                // A new record replaces any earlier one; writing None makes the next read return
                // None, resetting escalation for that player.
                var rec = new DecayWarningRecord
                {
                    SchemaVersion = CurrentSchemaVersion,
                    StablePlayerIdValue = stablePlayerId,
                    LastVerdict = verdict.ToString(),
                    LastNotifiedUtc = nowUtc
                };
                store.Save(stablePlayerId, rec);
            }
            catch (Exception ex)
            {
                if (log != null) log.LogWarning($"[Protection] Failed to save decay warning state for {stablePlayerId}: {ex.Message}");
            }
        }
    }
}
