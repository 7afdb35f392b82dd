using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Norvetec.Access.Gate
{
    /// <summary>
    /// Server-side per-player chat helpers for the link flow and the Discord relay.
    ///
    /// <see cref="SendServerMessage"/> wraps Valheim's private routed RPC so the link flow can
    /// deliver a one-off chat line to a specific peer without re-deriving the routing plumbing.
    /// Only the server may call it.
    ///
    /// Failure mode: if the routed-RPC internals move or change signature, the helper logs and returns
    /// (player sees no chat).
    /// </summary>
    public static class ChatCommands
    {
        static MethodInfo _routeRpc;

        /// <summary>
        /// Server-side broadcast of a one-line Discord chat relay to every connected player.
        /// </summary>
        public static void BroadcastGlobalChat(string discordName, string text)
        {
            // Only the server relays. On a client, nothing is sent and nothing is logged.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            List<ZNetPeer> peers;
            try { peers = ZNet.instance.GetConnectedPeers(); } catch (System.Exception) { return; }
            if (peers == null) return;
            int delivered = 0;
            foreach (var peer in peers)
            {
                long charUserId = 0;
                // Peers still spawning have no character id, so they are skipped and miss this
                // relay line.
                try { if (peer != null && !peer.m_characterID.IsNone()) charUserId = peer.m_characterID.UserID; }
                catch (System.Exception) { continue; }
                if (charUserId == 0) continue;
                try { SendServerMessage(peer.m_uid, charUserId, "[Discord] " + text, discordName ?? "Discord"); delivered++; }
                catch (System.Exception) { continue; }
            }
            AccessPlugin.Log.LogInfo("[Access] Global Discord relay to " + delivered + " player(s).");
        }

        /// <summary>
        /// Sends a single chat line to one connected peer via the server-side routed RPC.
        /// No-op on a missing character id, a missing RPC instance, and on missing internals.
        /// </summary>
        public static void SendServerMessage(long targetPeerId, long recipientCharacterUserId, string message, string senderName = "Norvetec")
        {
            // This check applies to every caller, so link-flow messages to a player who is still
            // spawning are dropped with a warning rather than queued.
            if (recipientCharacterUserId == 0)
            {
                // Valheim's client-side Chat.RPC_ChatMessage drops a server push with a zero sender
                // ("message from unknown player") before it ever reaches ShowPlayerText, so drop
                // with a loud log rather than send a message the game will eat.
                AccessPlugin.Log.LogWarning("[Access] No character user id for peer " + targetPeerId + "; the client would drop this silently, so not sending the message.");
                return;
            }
            try
            {
                var rpc = ZRoutedRpc.instance;
                if (rpc == null) return;
                if (_routeRpc == null)
                {
                    // The lookup result is cached only when it succeeds. After a failure it is
                    // looked up again, and the error logged again, on every call.
                    _routeRpc = AccessTools.Method(typeof(ZRoutedRpc), "RouteRPC");
                    if (_routeRpc == null)
                    {
                        AccessPlugin.Log.LogError("[Access] ZRoutedRpc.RouteRPC not found - cannot send server messages. Valheim may have changed (R-008).");
                        return;
                    }
                }
                var rpcData = new ZRoutedRpc.RoutedRPCData();
                rpcData.m_msgID = System.Threading.Interlocked.Increment(ref _msgCounter);
                // The sender is set to the recipient's own character id, because a zero sender is
                // dropped client-side. The shown name comes from UserInfo.Name.
                rpcData.m_senderPeerID = recipientCharacterUserId;
                rpcData.m_targetPeerID = targetPeerId;
                rpcData.m_targetZDO = ZDOID.None;
                rpcData.m_methodHash = "ChatMessage".GetStableHashCode();

                var package = new ZPackage();
                ZRpc.Serialize(new object[]
                {
                    Vector3.zero,
                    (int)Talker.Type.Shout,
                    new UserInfo { Name = senderName },
                    message
                }, ref package);
                package.SetPos(0);
                rpcData.m_parameters = package;

                _routeRpc.Invoke(rpc, new object[] { rpcData });
            }
            catch (Exception e)
            {
                AccessPlugin.Log.LogWarning("[Access] Could not send chat to peer " + targetPeerId + ": " + e.Message);
            }
        }

        // Message ids should not repeat; a tick-based seed keeps them apart across server restarts.
        static long _msgCounter = DateTime.UtcNow.Ticks;
    }
}
