using System;
using Newtonsoft.Json;
using Norvetec.Core.Persistence;
using UnityEngine;

namespace Norvetec.Core.Identity
{
    /// <summary>Current mutable implementation of IPlayerRecord. ISchemaVersioned so it can be
    /// persisted through IPersistentStore as-is.</summary>
    public class PlayerRecord : IPlayerRecord, ISchemaVersioned
    {
        /// <summary>The persisted form of StablePlayerId.Value.</summary>
        public string StablePlayerIdValue { get; set; }

        /// <summary>
        /// Only the properties without JsonIgnore are written by Newtonsoft.Json when the record is
        /// stored.
        /// </summary>
        public string DisplayName { get; set; }
        public DateTime FirstSeenUtc { get; set; }
        public DateTime LastSeenUtc { get; set; }
        public string LinkedDiscordId { get; set; }
        public string CurrentGuildId { get; set; }

        // Runtime-only state, not persisted.
        [JsonIgnore]
        public bool IsOnline { get; set; }
        [JsonIgnore]
        public Vector3? LastKnownPosition { get; set; }

        public int SchemaVersion { get; set; }
    }
}
