/*
 * Defines the event payloads that plugins exchange through NorvetecCore.Events. Each class passes
 * the raising plugin's category to NorvetecEventBase and holds its data in properties with private
 * setters, so an event does not change after it is built. Some events carry a typed
 * StablePlayerId, while others carry the persisted string form because that is how the value
 * arrives from outside the game. GuildRosterMember is the one plain mutable data class; it holds
 * the members of a roster sync.
 */
using System.Collections.Generic;
using Norvetec.Core.Identity;

namespace Norvetec.Core.Events
{
    // Events that cross plugin boundaries. Every constructor takes the raising plugin's category
    // first.

    /// <summary>A player's session started on the server.</summary>
    public class PlayerConnectedEvent : NorvetecEventBase
    {
        /// <summary>
        /// Typed id of the player whose session began on the server.
        /// </summary>
        public StablePlayerId PlayerId { get; private set; }

        /// <summary>
        /// Raised with the connecting player's id once their server session exists.
        /// </summary>
        public PlayerConnectedEvent(string sourcePlugin, StablePlayerId playerId) : base(sourcePlugin)
        {
            PlayerId = playerId;
        }
    }

    /// <summary>A player's session ended on the server.</summary>
    public class PlayerDisconnectedEvent : NorvetecEventBase
    {
        public StablePlayerId PlayerId { get; private set; }

        public PlayerDisconnectedEvent(string sourcePlugin, StablePlayerId playerId) : base(sourcePlugin)
        {
            PlayerId = playerId;
        }
    }

    /// <summary>
    /// A player ban. Reason is free text, FromDiscord tells whether the ban came from the Discord
    /// side, and PurgeBuilds asks subscribers to remove that player's builds.
    /// </summary>
    public class PlayerBannedEvent : NorvetecEventBase
    {
        public StablePlayerId PlayerId { get; private set; }
        public string Reason { get; private set; }
        public bool FromDiscord { get; private set; }
        public bool PurgeBuilds { get; private set; }

        public PlayerBannedEvent(string sourcePlugin, StablePlayerId playerId, string reason, bool fromDiscord, bool purgeBuilds) : base(sourcePlugin)
        {
            PlayerId = playerId;
            Reason = reason;
            FromDiscord = fromDiscord;
            PurgeBuilds = purgeBuilds;
        }
    }

    /// <summary>
    /// Lifts a ban for the given player. It carries no reason and no source flag.
    /// </summary>
    public class PlayerUnbannedEvent : NorvetecEventBase
    {
        public StablePlayerId PlayerId { get; private set; }

        public PlayerUnbannedEvent(string sourcePlugin, StablePlayerId playerId) : base(sourcePlugin)
        {
            PlayerId = playerId;
        }
    }

    /// <summary>
    /// Records that a player id is now tied to a Discord account id. Access relays it to Hugin as
    /// "discord_linked".
    /// </summary>
    public class DiscordLinkedEvent : NorvetecEventBase
    {
        public StablePlayerId PlayerId { get; private set; }
        public string DiscordId { get; private set; }

        public DiscordLinkedEvent(string sourcePlugin, StablePlayerId playerId, string discordId) : base(sourcePlugin)
        {
            PlayerId = playerId;
            DiscordId = discordId;
        }
    }

    /// <summary>A chat line written on Discord for a guild's channel.</summary>
    public class DiscordChatInboundEvent : NorvetecEventBase
    {
        /// <summary>
        /// Access fills GuildId from a chat_relay instruction only when it is non-empty. Lines with
        /// no guild go to global chat and never become this event.
        /// </summary>
        public string GuildId { get; private set; }
        public string DiscordId { get; private set; }
        public string DiscordDisplayName { get; private set; }
        public string Text { get; private set; }

        public DiscordChatInboundEvent(string sourcePlugin, string guildId, string discordId, string discordDisplayName, string text) : base(sourcePlugin)
        {
            GuildId = guildId;
            DiscordId = discordId;
            DiscordDisplayName = discordDisplayName;
            Text = text;
        }
    }

    /// <summary>An admin tier set from Discord. StablePlayerId is the persisted string form of the id.</summary>
    public class AdminTierChangedEvent : NorvetecEventBase
    {
        /// <summary>
        /// Kept as a string because Access passes the instruction's stable_player_id through
        /// without parsing it.
        /// </summary>
        public string StablePlayerId { get; private set; }
        public string Tier { get; private set; }

        /// <summary>
        /// Tier is passed through as the text that came from Discord. Nothing here checks it
        /// against a known set of tiers.
        /// </summary>
        public AdminTierChangedEvent(string sourcePlugin, string stablePlayerId, string tier) : base(sourcePlugin)
        {
            StablePlayerId = stablePlayerId;
            Tier = tier;
        }
    }

    /// <summary>Admin's confirmation that a tier change was stored.</summary>
    public class AdminTierSyncConfirmedEvent : NorvetecEventBase
    {
        /// <summary>
        /// Same string form as AdminTierChangedEvent. Access relays both fields to Hugin as
        /// "admin_tier_confirmed".
        /// </summary>
        public string StablePlayerId { get; private set; }
        public string Tier { get; private set; }

        public AdminTierSyncConfirmedEvent(string sourcePlugin, string stablePlayerId, string tier) : base(sourcePlugin)
        {
            StablePlayerId = stablePlayerId;
            Tier = tier;
        }
    }

    /// <summary>Half the mod-check grace has passed without a verified answer.</summary>
    public class ClientModCheckWarningEvent : NorvetecEventBase
    {
        /// <summary>
        /// Player whose mod-check answer is still unverified at the halfway point of the grace
        /// period.
        /// </summary>
        public StablePlayerId PlayerId { get; private set; }
        public int SecondsRemaining { get; private set; }

        public ClientModCheckWarningEvent(string sourcePlugin, StablePlayerId playerId, int secondsRemaining) : base(sourcePlugin)
        {
            PlayerId = playerId;
            SecondsRemaining = secondsRemaining;
        }
    }

    /// <summary>Hacksilver already spent on Discord, to be credited as gold. InstructionId identifies the request.</summary>
    public class HacksilverConversionRequestedEvent : NorvetecEventBase
    {
        /// <summary>
        /// Access builds this id from the instruction's persisted string, so it may be invalid if
        /// that string was malformed.
        /// </summary>
        public StablePlayerId PlayerId { get; private set; }
        public long HacksilverAmount { get; private set; }
        public string InstructionId { get; private set; }

        public HacksilverConversionRequestedEvent(string sourcePlugin, StablePlayerId playerId, long hacksilverAmount, string instructionId) : base(sourcePlugin)
        {
            PlayerId = playerId;
            HacksilverAmount = hacksilverAmount;
            InstructionId = instructionId;
        }
    }

    /// <summary>A treasury deposit or withdrawal, for relaying outside the game.</summary>
    public class TreasuryActivityRelayEvent : NorvetecEventBase
    {
        /// <summary>
        /// Access relays every field of this event to Hugin under "treasury_activity", sending
        /// BareOwnerId as owner_id.
        /// </summary>
        public string TreasuryId { get; private set; }
        public string OwnerKind { get; private set; }
        public string BareOwnerId { get; private set; }
        public StablePlayerId ActorId { get; private set; }
        public long Amount { get; private set; }
        public bool IsWithdrawal { get; private set; }
        public long BalanceAfter { get; private set; }

        public TreasuryActivityRelayEvent(string sourcePlugin, string treasuryId, string ownerKind, string bareOwnerId, StablePlayerId actorId, long amount, bool isWithdrawal, long balanceAfter) : base(sourcePlugin)
        {
            TreasuryId = treasuryId;
            OwnerKind = ownerKind;
            BareOwnerId = bareOwnerId;
            ActorId = actorId;
            Amount = amount;
            IsWithdrawal = isWithdrawal;
            BalanceAfter = balanceAfter;
        }
    }

    /// <summary>A guild, officer or global chat line. GuildId is empty for global lines.</summary>
    public class GuildChatSentEvent : NorvetecEventBase
    {
        /// <summary>
        /// Empty for global lines. Access still relays those under "guild_chat" with the empty id.
        /// </summary>
        public string GuildId { get; private set; }
        public string Channel { get; private set; }
        public string Tag { get; private set; }
        public StablePlayerId SenderId { get; private set; }
        public string SenderName { get; private set; }
        public string Text { get; private set; }

        public GuildChatSentEvent(string sourcePlugin, string guildId, string channel, string tag, StablePlayerId senderId, string senderName, string text) : base(sourcePlugin)
        {
            GuildId = guildId;
            Channel = channel;
            Tag = tag;
            SenderId = senderId;
            SenderName = senderName;
            Text = text;
        }
    }

    /// <summary>One member line of GuildRosterSyncEvent.</summary>
    public class GuildRosterMember
    {
        /// <summary>
        /// Stored as the persisted string form of the id. Access sends it as stable_player_id.
        /// </summary>
        public string StablePlayerIdValue { get; set; }
        public string DiscordId { get; set; }
        public string RankId { get; set; }
        public string DisplayName { get; set; }
    }

    /// <summary>A guild's full roster; Disbanded with an empty list when the guild ends.</summary>
    public class GuildRosterSyncEvent : NorvetecEventBase
    {
        /// <summary>
        /// Sent in full on every sync instead of as a delta, so receivers replace the guild's
        /// previous roster.
        /// </summary>
        public string GuildId { get; private set; }
        public string Name { get; private set; }
        public string Tag { get; private set; }
        /// <summary>
        /// May be null. Access substitutes an empty list before relaying.
        /// </summary>
        public List<GuildRosterMember> Members { get; private set; }
        public bool Disbanded { get; private set; }

        public GuildRosterSyncEvent(string sourcePlugin, string guildId, string name, string tag, List<GuildRosterMember> members, bool disbanded) : base(sourcePlugin)
        {
            GuildId = guildId;
            Name = name;
            Tag = tag;
            Members = members;
            Disbanded = disbanded;
        }
    }

    /// <summary>A decay verdict escalated for a guild-owned group of pieces.</summary>
    public class GroupDecayVerdictEvent : NorvetecEventBase
    {
        /// <summary>
        /// Id of the guild that owns the group of pieces. PieceCount gives the size of the group
        /// the verdict covers.
        /// </summary>
        public string OwnerGuildId { get; private set; }
        public string VerdictText { get; private set; }
        public int PieceCount { get; private set; }

        public GroupDecayVerdictEvent(string sourcePlugin, string ownerGuildId, string verdictText, int pieceCount) : base(sourcePlugin)
        {
            OwnerGuildId = ownerGuildId;
            VerdictText = verdictText;
            PieceCount = pieceCount;
        }
    }
}
