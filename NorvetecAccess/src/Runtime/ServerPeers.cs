using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Norvetec.Access.Gate;
using Norvetec.Core.Identity;

namespace Norvetec.Access.Runtime
{
    /// <summary>
    /// Server-side peer lookup and kick helpers shared by the link flow and the removal cascade.
    /// </summary>
    internal static class ServerPeers
    {
        /// <summary>Finds the connected peer for a stable id. Any failure is treated as "not found".</summary>
        public static bool TryFind(StablePlayerId id, out long peerId, out long characterUserId)
        {
            // Outputs are zeroed first, so callers see 0/0 on every false return, including when
            // an exception is thrown.
            peerId = 0;
            characterUserId = 0;
            try
            {
                foreach (ZNetPeer peer in ZNet.instance.GetConnectedPeers())
                {
                    if (peer == null || peer.m_socket == null) continue;
                    if (JoinGate.ResolveHostName(peer.m_socket.GetHostName()) != id) continue;
                    peerId = peer.m_uid;
                    // This can be 0 for a peer that is connected but has no character yet, even
                    // though true is returned.
                    characterUserId = peer.m_characterID.UserID;
                    return true;
                }
            }
            catch (Exception) { /* treated as not found */ }
            return false;
        }

        /// <summary>Kicks one peer via ZNet.InternalKick. Logs and returns when the peer is gone.</summary>
        public static void KickPeer(long peerId, string characterName, ManualLogSource log)
        {
            try
            {
                ZNetPeer peer = ZNet.instance.GetPeer(peerId);
                if (peer == null)
                {
                    log.LogWarning("[Access] Wanted to kick " + characterName + " but their peer was gone.");
                    return;
                }
                // InternalKick is looked up on every call, not cached. If it is missing, the peer
                // stays connected and only an error is logged.
                MethodInfo internalKick = AccessTools.Method(typeof(ZNet), "InternalKick", new[] { typeof(ZNetPeer) });
                if (internalKick == null)
                {
                    log.LogError("[Access] ZNet.InternalKick(ZNetPeer) not found - cannot kick unlinked players. Valheim may have changed (R-008).");
                    return;
                }
                // Reflection wraps exceptions from the kick in TargetInvocationException, and the
                // catch below logs them.
                internalKick.Invoke(ZNet.instance, new object[] { peer });
            }
            catch (Exception e)
            {
                log.LogError("[Access] Failed to kick " + characterName + ": " + e);
            }
        }
    }
}
