/*
 * Decides admission from a stable identity alone. An invalid identity is refused, an identity with
 * an active ban in the Bans store is refused with that ban's reason, and anything else is
 * admitted.
 */
using Norvetec.Core;
using Norvetec.Core.Identity;
using Norvetec.Access.Data;

namespace Norvetec.Access.Gate;

/// <summary>
/// The pure decision behind the join gate: given a player's stable identity
/// string, is there an ACTIVE ban on file? No Valheim types here - this is string in,
/// refusal-reason-or-null out, so it's unit-testable without the game.
/// </summary>
public static class GatePolicy
{
    /// <summary>
    /// Null means admit; non-null is the refusal reason
    /// logged alongside the actual disconnect.
    /// </summary>
    ///
    /// <remarks>
    /// The reason is LOG-ONLY, and the player never sees it: the player is shown
    /// Valheim's generic "banned" screen.
    /// </remarks>
    public static string Evaluate(StablePlayerId id)
    {
        // Refused before any store lookup, because an invalid identity has no usable key to load
        // by.
        if (!id.IsValid) return "unresolvable platform identity";

        // A lifted ban (IsActive false) admits exactly like a missing record. A null Reason
        // renders as "banned: no reason recorded".
        var ban = AccessStores.Bans.Load(id.Value);
        if (ban != null && ban.IsActive)
            return $"banned: {ban.Reason ?? "no reason recorded"}";

        return null;
    }
}
