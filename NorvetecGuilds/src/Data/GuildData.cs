using System;
using System.Collections.Generic;
using Norvetec.Core;
using Norvetec.Core.Persistence;

// Tribes + Alliances - data model.

namespace Norvetec.Guilds.Data
{
    /// <summary>The persistent stores holding guild data.</summary>
    public static class GuildStores
    {
        /// <summary>Guild records - keyed by GuildId.</summary>
        public static IPersistentStore<Guild> Guilds { get; private set; }
        /// <summary>"Guild disbanded" notices - keyed by guildId.</summary>
        public static IPersistentStore<DisbandNotice> DisbandNotices { get; private set; }
        /// <summary>Alliance records - keyed by AllianceId.</summary>
        public static IPersistentStore<Alliance> Alliances { get; private set; }

        public static void Open()
        {
            // All three stores are opened under the same name and told apart only by their record
            // type.
            Guilds = NorvetecCore.OpenStore<Guild>("Guilds");
            DisbandNotices = NorvetecCore.OpenStore<DisbandNotice>("Guilds");
            Alliances = NorvetecCore.OpenStore<Alliance>("Guilds");
        }
    }

    /// <summary>A guild rank with its permissions and tier.</summary>
    public class GuildRank
    {
        public string RankId;
        public string Name;
        public GuildPermission Permissions;
        public int Tier;
    }

    /// <summary>One member, identified by a plain stable player id string.</summary>
    public class GuildMember
    {
        /// <summary>
        /// Members are matched by this id; DisplayNameCache is only a cached label and may be out
        /// of date.
        /// </summary>
        public string StablePlayerIdValue;
        /// <summary>
        /// Refers to a GuildRank.RankId in the same guild's Ranks list.
        /// </summary>
        public string RankId;
        public DateTime JoinedAtUtc;
        public string DisplayNameCache;
    }

    /// <summary>One dated announcement.</summary>
    public class GuildAnnouncement
    {
        public string Text;
        /// <summary>Author's plain stable player id.</summary>
        public string AuthorStablePlayerIdValue;
        public DateTime PostedAtUtc;
    }

    /// <summary>A "guild disbanded" notice, kept so members still learn the guild dissolved
    /// after its record is gone.</summary>
    public class DisbandNotice : ISchemaVersioned
    {
        /// <summary>Record format version.</summary>
        public int SchemaVersion { get; set; }
        /// <summary>
        /// Name and tag are copied in because the guild record may already be deleted when the
        /// notice is read.
        /// </summary>
        public string GuildName;
        public string GuildTag;
        public string DisbandedByName;
        public DateTime DisbandedAtUtc;
    }

    /// <summary>A guild alliance - a pact between two guilds.</summary>
    public class Alliance : ISchemaVersioned
    {
        /// <summary>Record format version.</summary>
        public int SchemaVersion { get; set; }
        public string AllianceId;
        /// <summary>The GuildIds of both sides.</summary>
        public string GuildAId;
        /// <summary>
        /// An alliance is one record for a pair, so a lookup has to check both GuildAId and
        /// GuildBId.
        /// </summary>
        public string GuildBId;
        public DateTime EstablishedAtUtc;
        /// <summary>Who established it.</summary>
        public string EstablishedByValue;
    }

    /// <summary>
    /// One line in a guild's history log. EventType is an open string; Details is
    /// free-form display text.
    /// </summary>
    public class GuildHistoryEntry
    {
        public string EventType;
        public string ActorStablePlayerIdValue;
        public string TargetStablePlayerIdValue;
        public DateTime AtUtc;
        public string Details;
    }

    /// <summary>One entry in a guild's reputation tag cloud - a descriptor and how many
    /// members picked that exact text.</summary>
    public class ReputationTag
    {
        public string Tag;
        /// <summary>
        /// Tag matching is by exact text, so variants with different spelling or case count
        /// separately.
        /// </summary>
        public int Count;
    }

    /// <summary>A guild.</summary>
    public class Guild : ISchemaVersioned
    {
        /// <summary>Record format version.</summary>
        public int SchemaVersion { get; set; }
        public string GuildId;
        public string Name;
        public string Tag;
        public string TagColorHex;
        public string Charter;
        /// <summary>Plain stable player id of the founder - never a display name.</summary>
        public string FounderStablePlayerIdValue;
        public DateTime CreatedAtUtc;
        /// <summary>Id of this guild's hall location, if it has one.</summary>
        public string HallLocationId;

        /// <summary>The rank roster.</summary>
        public List<GuildRank> Ranks = new List<GuildRank>();
        public List<GuildMember> Members = new List<GuildMember>();
        /// <summary>Recent announcements, capped at <see cref="MaxAnnouncements"/>.</summary>
        public List<GuildAnnouncement> Announcements = new List<GuildAnnouncement>();
        /// <summary>History log of significant guild events, capped at
        /// <see cref="MaxHistoryEntries"/>.</summary>
        public List<GuildHistoryEntry> HistoryLog = new List<GuildHistoryEntry>();
        /// <summary>Reputation tags.</summary>
        public List<ReputationTag> ReputationTags = new List<ReputationTag>();
        /// <summary>Maximum <see cref="Announcements"/> kept.</summary>
        public const int MaxAnnouncements = 20;
        /// <summary>Maximum <see cref="HistoryLog"/> entries kept.</summary>
        public const int MaxHistoryEntries = 200;
    }
}
