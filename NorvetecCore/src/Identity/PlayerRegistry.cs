/*
 * Keeps one player record in memory per stable id and persists it through an IPersistentStore. The
 * constructor loads every stored record and keys it by the id inside the record. All reads and
 * writes go through one lock, and every persisted change goes through Change, which creates a
 * missing record and saves it at once. SetOnline is the exception: it only flips a runtime flag on
 * an existing record.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Norvetec.Core.Persistence;
using UnityEngine;

namespace Norvetec.Core.Identity
{
    /// <summary>What other plugins read about a player.</summary>
    public interface IPlayerRecord
    {
        string DisplayName { get; }
        DateTime LastSeenUtc { get; }
        string LinkedDiscordId { get; }
    }

    public interface IPlayerRegistry
    {
        /// <summary>Null for a player never recorded.</summary>
        IPlayerRecord GetById(StablePlayerId id);
        void UpsertSeen(StablePlayerId id, string displayName, Vector3 position);
        void SetOnline(StablePlayerId id, bool online);
        void SetLinkedDiscordId(StablePlayerId id, string discordId);
        void SetGuild(StablePlayerId id, string guildIdOrNull);
    }

    /// <summary>
    /// One PlayerRecord per stable id, loaded from the store at start and saved on every change of
    /// a persisted field. Invalid ids are ignored.
    /// </summary>
    public class PlayerRegistry : IPlayerRegistry
    {
        public const int CurrentSchemaVersion = 1;

        private readonly IPersistentStore<PlayerRecord> _store;
        private readonly ManualLogSource _log;
        private readonly Dictionary<string, PlayerRecord> _records = new Dictionary<string, PlayerRecord>();
        private readonly object _gate = new object();

        public PlayerRegistry(IPersistentStore<PlayerRecord> store, ManualLogSource log)
        {
            _store = store;
            _log = log;
            // Records are keyed by the id stored inside each record, not by the store key. A null
            // record or an invalid id is skipped without a log line.
            foreach (string key in _store.ListKeys())
            {
                PlayerRecord record = _store.Load(key);
                if (record == null || !StablePlayerId.FromPersistedString(record.StablePlayerIdValue).IsValid) continue;
                _records[record.StablePlayerIdValue] = record;
            }
            if (_log != null) _log.LogInfo("[Core] PlayerRegistry restored " + _records.Count + " player(s) from disk.");
        }

        public IPlayerRecord GetById(StablePlayerId id)
        {
            lock (_gate)
            {
                PlayerRecord record;
                // Returns the live record that the registry keeps changing, so a caller holding it
                // sees later updates.
                return _records.TryGetValue(id.Value, out record) ? record : null;
            }
        }

        public void UpsertSeen(StablePlayerId id, string displayName, Vector3 position)
        {
            Change(id, r =>
            {
                DateTime now = DateTime.UtcNow;
                // FirstSeenUtc is set only on the first sighting and never moved after that.
                if (r.FirstSeenUtc == default(DateTime)) r.FirstSeenUtc = now;
                r.LastSeenUtc = now;
                // A null or empty name keeps the name already stored.
                if (!string.IsNullOrEmpty(displayName)) r.DisplayName = displayName;
                r.LastKnownPosition = position;
            });
        }

        /// <summary>Runtime-only flag on a known player: nothing is written.</summary>
        public void SetOnline(StablePlayerId id, bool online)
        {
            lock (_gate)
            {
                PlayerRecord record;
                // Unknown ids are ignored. This call never creates a record.
                if (_records.TryGetValue(id.Value, out record)) record.IsOnline = online;
            }
        }

        /// <summary>Null or empty clears the link.</summary>
        public void SetLinkedDiscordId(StablePlayerId id, string discordId)
        {
            Change(id, r => r.LinkedDiscordId = string.IsNullOrEmpty(discordId) ? null : discordId);
        }

        public void SetGuild(StablePlayerId id, string guildIdOrNull)
        {
            Change(id, r => r.CurrentGuildId = string.IsNullOrEmpty(guildIdOrNull) ? null : guildIdOrNull);
        }

        // Creates the record when missing (a player may be linked or join a guild before being
        // seen), applies the change and saves it.
        private void Change(StablePlayerId id, Action<PlayerRecord> change)
        {
            // Invalid ids are dropped before the lock, so no record or file is ever created for
            // them.
            if (!id.IsValid) return;
            lock (_gate)
            {
                PlayerRecord record;
                if (!_records.TryGetValue(id.Value, out record))
                {
                    // SchemaVersion is stamped only when a record is created. Existing records
                    // keep whatever version they were loaded with.
                    record = new PlayerRecord { StablePlayerIdValue = id.Value, SchemaVersion = CurrentSchemaVersion };
                    _records[id.Value] = record;
                }
                change(record);
                // A failed save is logged, but the change stays in memory until the next
                // successful save of that record.
                try { _store.Save(id.Value, record); }
                catch (Exception ex) { if (_log != null) _log.LogError("[Core] Could not persist player '" + id.Value + "': " + ex.Message); }
            }
        }
    }
}
