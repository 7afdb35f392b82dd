using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using Norvetec.Core.Identity;
using Norvetec.Core.Networking;
using UnityEngine;

namespace Norvetec.Core.ConfigSync
{
    /// <summary>Server config push. Server: while ForceServerConfig is on, every connecting client is sent the
    /// current values of every Norvetec plugin's config entries in Core/ConfigPush envelopes. Client: sets the
    /// received values on its own ConfigEntry objects in memory; its .cfg files are never written.</summary>
    public static class ConfigSyncService
    {
        private const string PushType = "ConfigPush";
        private const string GuidPrefix = "com.norvetec.";
        /// <summary>Estimated payload bytes per envelope, below the transport's 16384-byte cap.</summary>
        private const int ChunkBudgetBytes = 12000;

        private static ManualLogSource _log;
        /// <summary>Server: connected peer uid -> whether its push has been sent.</summary>
        private static readonly Dictionary<long, bool> _pushed = new Dictionary<long, bool>();

        public static void Init(ManualLogSource log)
        {
            _log = log;
            NorvetecCore.Messages.RegisterHandler("Core", PushType, OnPush);
        }

        private static bool Forced()
        {
            try { return NorvetecCore.ForceServerConfig != null && NorvetecCore.ForceServerConfig.Value; }
            catch (Exception) { return false; }
        }

        private static bool IsNorvetec(string guid)
        {
            return guid != null && guid.StartsWith(GuidPrefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Server sweep, driven by Ticker.</summary>
        internal static void Sweep()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) { return; }
            var present = new HashSet<long>();
            foreach (ZNetPeer peer in ZNet.instance.GetConnectedPeers())
            {
                if (peer == null) { continue; }
                present.Add(peer.m_uid);
                bool pushed;
                // A peer first seen now is pushed on the next sweep, so the joining client has
                // had a moment to register its envelope listener.
                if (!_pushed.TryGetValue(peer.m_uid, out pushed)) { _pushed[peer.m_uid] = false; continue; }
                // A failed send leaves the peer unpushed, so it is retried on the next sweep.
                if (!pushed && Forced()) { _pushed[peer.m_uid] = Push(peer); }
            }
            foreach (long uid in _pushed.Keys.Where(u => !present.Contains(u)).ToList()) { _pushed.Remove(uid); }
        }

        private static bool Push(ZNetPeer peer)
        {
            // Server-to-client envelopes carry the recipient's id, since the client refuses an
            // invalid sender.
            StablePlayerId to = PeerIdentity.FromPeer(peer);
            var values = new List<string[]>();
            foreach (PluginInfo pi in Chainloader.PluginInfos.Values)
            {
                if (pi == null || pi.Metadata == null || pi.Instance == null || !IsNorvetec(pi.Metadata.GUID)) { continue; }
                ConfigFile cfg = pi.Instance.Config;
                foreach (ConfigDefinition def in cfg.Keys)
                {
                    values.Add(new[] { pi.Metadata.GUID, def.Section, def.Key, cfg[def].GetSerializedValue() });
                }
            }

            var chunk = new List<string[]>();
            int size = 0;
            foreach (string[] entry in values)
            {
                int bytes = entry.Sum(s => Encoding.UTF8.GetByteCount(s ?? string.Empty) + 5);
                if (chunk.Count > 0 && size + bytes > ChunkBudgetBytes)
                {
                    if (!SendChunk(peer.m_uid, to, chunk)) { return false; }
                    chunk.Clear();
                    size = 0;
                }
                chunk.Add(entry);
                size += bytes;
            }
            if (chunk.Count > 0 && !SendChunk(peer.m_uid, to, chunk)) { return false; }
            if (_log != null) { _log.LogInfo("[Core] Pushed " + values.Count + " server config value(s) to " + to + "."); }
            return true;
        }

        private static bool SendChunk(long uid, StablePlayerId to, List<string[]> chunk)
        {
            var pkg = new ZPackage();
            pkg.Write(chunk.Count);
            foreach (string[] entry in chunk)
            {
                foreach (string s in entry) { pkg.Write(s ?? string.Empty); }
            }
            var envelope = new MessageEnvelope
            {
                ProtocolVersion = 1,
                Category = "Core",
                MessageType = PushType,
                SenderId = to,
                SequenceNumber = 0,
                PayloadBytes = pkg.GetArray()
            };
            return NorvetecCore.Transport.Send(uid, envelope);
        }

        private static void OnPush(MessageEnvelope envelope) // client
        {
            try
            {
                if (ZNet.instance == null || ZNet.instance.IsServer()) { return; }
                var reader = new ZPackage(envelope.PayloadBytes ?? new byte[0]);
                int count = reader.ReadInt();
                int applied = 0;
                for (int i = 0; i < count; i++)
                {
                    string guid = reader.ReadString();
                    var def = new ConfigDefinition(reader.ReadString(), reader.ReadString());
                    string value = reader.ReadString();
                    // Only Norvetec plugins' entries that this client has bound are set.
                    PluginInfo pi;
                    if (!IsNorvetec(guid) || !Chainloader.PluginInfos.TryGetValue(guid, out pi) || pi == null || pi.Instance == null) { continue; }
                    ConfigFile cfg = pi.Instance.Config;
                    if (!cfg.Keys.Contains(def)) { continue; }
                    // Saving stays off for this file from here on, so neither this set nor any
                    // later set or bind writes the server's values into the client's .cfg.
                    cfg.SaveOnConfigSet = false;
                    cfg[def].SetSerializedValue(value);
                    applied++;
                }
                if (_log != null) { _log.LogInfo("[Core] Applied " + applied + " of " + count + " server config value(s) in memory; .cfg files left as they are."); }
            }
            catch (Exception ex)
            {
                if (_log != null) { _log.LogWarning("[Core] Unreadable server config push: " + ex.Message); }
            }
        }

        /// <summary>Runs the server sweep every second.</summary>
        internal class Ticker : MonoBehaviour
        {
            private float _nextSweep;

            private void Update()
            {
                try
                {
                    if (Time.unscaledTime < _nextSweep) { return; }
                    _nextSweep = Time.unscaledTime + 1f;
                    Sweep();
                }
                catch (Exception ex)
                {
                    if (_log != null) { _log.LogWarning("[Core] Config push sweep failed: " + ex.Message); }
                }
            }
        }
    }
}
