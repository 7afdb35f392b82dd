/*
 * Persisted record tying a player's stable platform identity to a Discord account, kept in the
 * Links store. The character name is stored only as metadata captured at link time.
 */
using System;
using Norvetec.Core.Persistence;

namespace Norvetec.Access.Data;

/// <summary>
/// One Norvetec.Access per-player store entry.
/// Keyed on the player's stable platform identity - never the character name.
/// </summary>
public class DiscordLink : ISchemaVersioned
{
    public int SchemaVersion { get; set; }

    /// <summary>PlatformUserID string (or CrossplayPeerID where that path applies).</summary>
    public string StablePlayerIdValue { get; set; }

    public string DiscordId { get; set; }

    public string DiscordDisplayName { get; set; }

    public DateTime LinkedAtUtc { get; set; }

    /// <summary>SECONDARY metadata only - never the key, to avoid character-rename drift.</summary>
    public string CharacterNameAtLink { get; set; }
}
