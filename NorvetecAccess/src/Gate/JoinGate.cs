/*
 * Adds a second check after Valheim's own ZNet.IsAllowed. The postfix acts only when the game
 * already admitted the peer. It then resolves the host name to a stable identity through
 * PeerIdentity and asks GateDecision for a refusal reason. A non-null reason flips the result to
 * false and is logged. Because an unassigned delegate admits everyone, GateDecision must be set
 * before joins arrive.
 */
using System;
using HarmonyLib;
using Norvetec.Core.Identity;

namespace Norvetec.Access.Gate;

/// <summary>
/// Harmony postfix on <c>ZNet.IsAllowed</c> - the pre-session join gate. We let
/// the vanilla ban/password list run FIRST and only veto a game-admitted candidate: a player
/// the game would seat is checked by the stable platform identity. Refused peers are
/// logged and disconnected, and the player sees Valheim's GENERIC "banned" screen; the
/// refusal reason reaches the game log only (see <see cref="GatePolicy.Evaluate"/>).
/// </summary>
[HarmonyPatch]
public static class JoinGate
{
    /// <summary>Set in built game: true when the ZNet.IsAllowed postfix applied.</summary>
    public static bool PatchApplied { get; internal set; }

    /// <summary>
    /// The join decision: given the identity, the refusal reason or null.
    /// </summary>
    internal static Func<StablePlayerId, string> GateDecision;

    /// <summary>
    /// The target method is named by string, so Harmony resolves it at patch time rather than at
    /// compile time.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), "IsAllowed")]
    [HarmonyPostfix]
    private static void IsAllowedPostfix(string hostName, string playerName, ref bool __result)
    {
        if (!__result) return; // Already refused upstream; respect the game's own reason.

        try
        {
            var id = ResolveHostName(hostName);
            // With no GateDecision assigned, refusal stays null and every game-admitted player
            // gets in.
            var refusal = GateDecision != null
                ? GateDecision(id)
                : null;

            if (refusal != null)
            {
                // Writing through the ref parameter replaces the value IsAllowed hands back to the
                // game.
                __result = false;
                AccessPlugin.Log.LogWarning(
                    $"[Access] REFUSED join: player='{playerName ?? "?"}' id={id} reason={refusal}" +
                    "  (the player sees Valheim's generic 'banned' screen - the game carries no reason" +
                    " string here, see R-028)");
            }
        }
        catch (Exception ex)
        {
            // Never let the gate throw into Valheim - a join that can't be checked is a join
            // that proceeds. Log and leave the game's decision standing.
            AccessPlugin.Log.LogError($"[Access] Join gate threw; admitting player. {ex}");
        }
    }

    /// <summary>
    /// Resolves the stable platform identity from the connecting peer's host name.
    /// </summary>
    internal static StablePlayerId ResolveHostName(string hostName) =>
        PeerIdentity.FromHostName(hostName);
}
