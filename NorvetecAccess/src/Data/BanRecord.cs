/*
 * Persisted ban entry, keyed by stable player identity, that GatePolicy reads to refuse a join
 * only while IsActive is true. The lift state lives in IsActive, LiftedAtUtc and InstructionId, so
 * a lifted ban can stay on file with its audit trail.
 */
using System;
using Norvetec.Core.Persistence;

namespace Norvetec.Access.Data;

/// <summary>
/// One Norvetec.Access ban-store entry. Keyed on stable platform identity.
/// </summary>
public class BanRecord : ISchemaVersioned
{
    public int SchemaVersion { get; set; }

    /// <summary>PlatformUserID string (or CrossplayPeerID where that path applies).</summary>
    public string StablePlayerIdValue { get; set; }

    public string Reason { get; set; }

    public DateTime BannedAtUtc { get; set; }

    /// <summary>True when issued through Discord moderation; false for a local/offline ban.</summary>
    public bool BannedByDiscordModAction { get; set; }

    /// <summary>Whether the issuing mod chose to purge builds with the ban.</summary>
    public bool PurgeBuilds { get; set; }

    // --- Lift state ---

    /// <summary>
    /// Active/lifted state: only an active ban refuses a join.
    /// </summary>
    public bool IsActive { get; set; }
    /// <summary>
    /// Nullable, so an active ban can carry no lift time.
    /// </summary>
    public DateTime? LiftedAtUtc { get; set; }

    /// <summary>The <see cref="Bridge.HuginBridge.Instruction"/> id that lifted this ban, for the audit trail.</summary>
    public string InstructionId { get; set; }
}
