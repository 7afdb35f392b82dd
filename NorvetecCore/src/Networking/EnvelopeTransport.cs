using System;
using BepInEx.Logging;
using Norvetec.Core.Identity;
using UnityEngine;

namespace Norvetec.Core.Networking
{
    /// <summary>
    /// Minimal MessageEnvelope carrier over a single registered RPC name.
    ///
    /// Envelope wire format (MessageEnvelope v1):
    /// ProtocolVersion
    /// Category        : String
    /// MessageType     : String
    /// SenderId        : String (persisted form of the stable id)
    /// SequenceNumber
    /// PayloadBytes    : Byte[] (null is sent as empty)
    ///
    /// EnvelopeTransport does NOT create any other Norvetec
    /// MonoBehaviours. Registers its RPC listener once the
    /// native ZRoutedRpc singleton exists. On the server the sender
    /// identity comes from the connection. Transport
    /// remains on NorvetecCore.Transport.
    /// </summary>
    public class EnvelopeTransport : MonoBehaviour
    {
        public const string RpcName = "NorvetecEnvelope";

        private bool _registered;
        private BepInEx.Logging.ManualLogSource _log;
        /// <summary>
        /// Starting at -10 makes the first attempt eligible at startup, since 0 - (-10) exceeds the
        /// 5-second interval.
        /// </summary>
        private float _lastRegisterAttempt = -10f;
        private const float RegisterRetryInterval = 5f;

        public void Initialize(ManualLogSource log)
        {
            _log = log;
        }

        private void Update()
        {
            // Retries at most every 5 seconds of unscaled time, so a paused or slowed game still
            // retries.
            if (!_registered && ZRoutedRpc.instance != null
                && Time.unscaledTime - _lastRegisterAttempt >= RegisterRetryInterval)
            {
                _lastRegisterAttempt = Time.unscaledTime;

                try
                {
                    ZRoutedRpc.instance.Register<ZPackage>(RpcName, OnReceive);
                    _registered = true;
                    if (_log != null)
                        _log.LogInfo("[Core] Envelope transport registered (" + RpcName + ").");
                }
                catch (Exception ex)
                {
                    if (_log != null)
                        _log.LogWarning("[Core] Envelope transport registration failed: " + ex.Message);
                }
            }

            // When ZRoutedRpc goes away (leaving a world) the flag resets so the listener is
            // registered again on the next instance.
            if (_registered && ZRoutedRpc.instance == null)
                _registered = false;
        }

        /// <summary>Sender: on a client sends to server; on the server dispatches locally.</summary>
        public bool SendToServer(MessageEnvelope envelope)
        {
            if (ZNet.instance == null) return false;
            try
            {
                if (ZNet.instance.IsServer())
                {
                    // Already on the server: dispatch the envelope locally as it stands.
                    NorvetecCore.Messages.Dispatch(envelope);
                    return true;
                }

                // Client -> server: single routed RPC to the server peer
                var peers = ZNet.instance.GetPeers();
                if (peers == null || peers.Count == 0)
                {
                    if (_log != null) _log.LogWarning("[Core] SendToServer: no server connection found.");
                    return false;
                }
                // On a client the first peer is taken as the server connection.
                return Send(peers[0].m_uid, envelope);
            }
            catch (Exception ex)
            {
                if (_log != null) _log.LogWarning("[Core] SendToServer failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>Deliver to a client peer (e.g. server -> one player).</summary>
        public bool Send(long targetPeerId, MessageEnvelope envelope)
        {
            if (!_registered || ZRoutedRpc.instance == null) return false;

            // A null payload is sent as an empty array, so the receiver sees length 0 rather than
            // null.
            byte[] payload = envelope.PayloadBytes ?? Array.Empty<byte>();
            // Same 16384-byte limit the validator applies, so an oversized envelope fails at the
            // sender instead of being dropped remotely.
            if (payload.Length > 16384)
            {
                if (_log != null)
                    _log.LogWarning("[Core] Refusing to send " + envelope.Category + "/" + envelope.MessageType
                        + ": payload " + payload.Length + " bytes exceeds the " + 16384
                        + "-byte cap (ADR-0003).");
                return false;
            }

            try
            {
                var pkg = new ZPackage();
                // Write order must match the read order in OnReceive field for field; changing one
                // without the other corrupts every envelope.
                pkg.Write(envelope.ProtocolVersion);
                pkg.Write(envelope.Category ?? string.Empty);
                pkg.Write(envelope.MessageType ?? string.Empty);
                pkg.Write(envelope.SenderId.Value);
                pkg.Write(envelope.SequenceNumber);
                pkg.Write(payload);

                ZRoutedRpc.instance.InvokeRoutedRPC(targetPeerId, RpcName, pkg);
                return true;
            }
            catch (Exception ex)
            {
                if (_log != null) _log.LogWarning("[Core] Envelope send failed: " + ex.Message);
                return false;
            }
        }

        private void OnReceive(long sender, ZPackage pkg)
        {
            MessageEnvelope env;
            try
            {
                // Any truncated or mistyped package throws during these reads and lands in the
                // catch below.
                env = new MessageEnvelope
                {
                    ProtocolVersion = pkg.ReadInt(),
                    Category = pkg.ReadString(),
                    MessageType = pkg.ReadString(),
                    SenderId = StablePlayerId.FromPersistedString(pkg.ReadString()),
                    SequenceNumber = pkg.ReadULong(),
                    PayloadBytes = pkg.ReadByteArray(),
                };
            }
            catch (Exception ex)
            {
                // Malformed / test RPCs must never throw out of the handler.
                if (_log != null)
                    _log.LogWarning("[Core] Dropped malformed envelope from RPC sender " + sender + ": " + ex.Message);
                return;
            }

            // The server never trusts the client-supplied sender.
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                // The sender id is replaced from the connection before dispatch, so validation and
                // the rate limit key on the real peer.
                ZNetPeer peer = ZNet.instance.GetPeer(sender);
                env.SenderId = PeerIdentity.FromPeer(peer);
            }

            NorvetecCore.Messages.Dispatch(env);
        }
    }
}
