/*
 * Defines immutable event payloads for guild activity: creation, disbanding, members joining or
 * leaving, rank changes, guild hall registration and clearing, announcements, and leadership
 * transfer. Each class derives from NorvetecEventBase and hands sourcePlugin to the base
 * constructor. Its other values are stored in properties with private setters, which only the
 * constructor assigns, so they cannot be changed from outside once built. No constructor validates
 * its arguments; null or empty ids are stored as given.
 */
using Norvetec.Core.Events;
using Norvetec.Core.Identity;

namespace Norvetec.Guilds
{
    public class GuildCreatedEvent : NorvetecEventBase
    {
        /// <summary>
        /// GuildId is the shared key across every event here, letting a handler link related events
        /// for the same guild.
        /// </summary>
        public string GuildId { get; private set; }
        public StablePlayerId FounderId { get; private set; }

        /// <summary>
        /// sourcePlugin goes to NorvetecEventBase so a handler can tell which plugin raised the
        /// event.
        /// </summary>
        public GuildCreatedEvent(string sourcePlugin, string guildId, StablePlayerId founderId) : base(sourcePlugin)
        {
            // Assignments are plain copies with no checks, so a null guildId yields an event whose
            // GuildId is null.
            GuildId = guildId;
            FounderId = founderId;
        }
    }

    public class GuildDisbandedEvent : NorvetecEventBase
    {
        public string GuildId { get; private set; }
        /// <summary>
        /// DisbandedBy is the acting player, kept separate from any founder id.
        /// </summary>
        public StablePlayerId DisbandedBy { get; private set; }

        public GuildDisbandedEvent(string sourcePlugin, string guildId, StablePlayerId disbandedBy) : base(sourcePlugin)
        {
            GuildId = guildId;
            DisbandedBy = disbandedBy;
        }
    }

    public class PlayerJoinedGuildEvent : NorvetecEventBase
    {
        public string GuildId { get; private set; }
        public StablePlayerId PlayerId { get; private set; }

        public PlayerJoinedGuildEvent(string sourcePlugin, string guildId, StablePlayerId playerId) : base(sourcePlugin)
        {
            GuildId = guildId;
            PlayerId = playerId;
        }
    }

    public class PlayerLeftGuildEvent : NorvetecEventBase
    {
        public string GuildId { get; private set; }
        public StablePlayerId PlayerId { get; private set; }
        /// <summary>
        /// One event type covers both a voluntary leave and a kick: false means the player left,
        /// true means they were removed.
        /// </summary>
        public bool WasKicked { get; private set; }

        public PlayerLeftGuildEvent(string sourcePlugin, string guildId, StablePlayerId playerId, bool wasKicked) : base(sourcePlugin)
        {
            GuildId = guildId;
            PlayerId = playerId;
            WasKicked = wasKicked;
        }
    }

    public class PlayerRankChangedEvent : NorvetecEventBase
    {
        public string GuildId { get; private set; }
        public StablePlayerId PlayerId { get; private set; }
        /// <summary>
        /// Both rank ids travel with the event, so a handler can see the transition without looking
        /// up the previous rank.
        /// </summary>
        public string OldRankId { get; private set; }
        public string NewRankId { get; private set; }
        /// <summary>
        /// ChangedBy is separate from PlayerId, so a rank change made by another member records
        /// both the target and the actor.
        /// </summary>
        public StablePlayerId ChangedBy { get; private set; }

        public PlayerRankChangedEvent(string sourcePlugin, string guildId, StablePlayerId playerId, string oldRankId, string newRankId, StablePlayerId changedBy) : base(sourcePlugin)
        {
            GuildId = guildId;
            PlayerId = playerId;
            OldRankId = oldRankId;
            NewRankId = newRankId;
            ChangedBy = changedBy;
        }
    }

    public class GuildHallRegisteredEvent : NorvetecEventBase
    {
        public string GuildId { get; private set; }
        public string LocationId { get; private set; }
        public StablePlayerId RegisteredBy { get; private set; }

        public GuildHallRegisteredEvent(string sourcePlugin, string guildId, string locationId, StablePlayerId registeredBy) : base(sourcePlugin)
        {
            GuildId = guildId;
            LocationId = locationId;
            RegisteredBy = registeredBy;
        }
    }

    public class GuildAnnouncementPostedEvent : NorvetecEventBase
    {
        public string GuildId { get; private set; }
        public StablePlayerId AuthorId { get; private set; }
        /// <summary>
        /// Text is stored exactly as passed, with no trimming or length limit applied here.
        /// </summary>
        public string Text { get; private set; }

        public GuildAnnouncementPostedEvent(string sourcePlugin, string guildId, StablePlayerId authorId, string text) : base(sourcePlugin)
        {
            GuildId = guildId;
            AuthorId = authorId;
            Text = text;
        }
    }

    public class GuildLeadershipTransferredEvent : NorvetecEventBase
    {
        public string GuildId { get; private set; }
        public StablePlayerId OldFounderId { get; private set; }
        /// <summary>
        /// Holding both founder ids lets a handler update either player without reading guild
        /// state.
        /// </summary>
        public StablePlayerId NewFounderId { get; private set; }

        public GuildLeadershipTransferredEvent(string sourcePlugin, string guildId, StablePlayerId oldFounderId, StablePlayerId newFounderId) : base(sourcePlugin)
        {
            GuildId = guildId;
            OldFounderId = oldFounderId;
            NewFounderId = newFounderId;
        }
    }

    /// <summary>
    /// Unlike GuildHallRegisteredEvent, this event carries no LocationId, only the guild and the
    /// player who cleared it.
    /// </summary>
    public class GuildHallClearedEvent : NorvetecEventBase
    {
        public string GuildId { get; private set; }
        public StablePlayerId ClearedBy { get; private set; }

        public GuildHallClearedEvent(string sourcePlugin, string guildId, StablePlayerId clearedBy) : base(sourcePlugin)
        {
            GuildId = guildId;
            ClearedBy = clearedBy;
        }
    }
}
