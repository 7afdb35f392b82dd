using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Norvetec.Core.Identity;
using UnityEngine;

namespace Norvetec.Core.Diagnostics
{
    /// <summary>
    /// Diagnostic (LogIdentityOnConnect). On the server, logs each joining player's resolved
    /// stable id and, when a player of the same name joins again, whether it resolved to the same
    /// value as at the previous join.
    /// </summary>
    public class IdentityProbe : MonoBehaviour
    {
        private ManualLogSource _log;
        private float _nextCheck;
        private readonly HashSet<long> _present = new HashSet<long>();
        /// <summary>Player name -> stable id resolved at that player's previous join, for this server session.</summary>
        private readonly Dictionary<string, string> _previous = new Dictionary<string, string>();

        public void Initialize(ManualLogSource log)
        {
            _log = log;
        }

        private void Update()
        {
            try
            {
                if (_log == null || ZNet.instance == null || !ZNet.instance.IsServer()) { return; }
                if (Time.unscaledTime < _nextCheck) { return; }
                _nextCheck = Time.unscaledTime + 1f;

                var connected = new HashSet<long>();
                foreach (ZNetPeer peer in ZNet.instance.GetConnectedPeers())
                {
                    if (peer == null) { continue; }
                    connected.Add(peer.m_uid);
                    if (_present.Contains(peer.m_uid)) { continue; }
                    string name = peer.m_playerName ?? string.Empty;
                    string host = peer.m_socket != null ? peer.m_socket.GetHostName() : "?";
                    string id = PeerIdentity.FromPeer(peer).ToString();
                    string before;
                    if (_previous.TryGetValue(name, out before))
                    {
                        _log.LogInfo("[Core] Identity probe: '" + name + "' reconnected (host " + host + ") -> " + id
                            + (before == id ? " (same as before)" : " (DIFFERENT, was " + before + ")"));
                    }
                    else
                    {
                        _log.LogInfo("[Core] Identity probe: '" + name + "' joined (host " + host + ") -> " + id);
                    }
                    _previous[name] = id;
                }
                _present.Clear();
                _present.UnionWith(connected);
            }
            catch (Exception ex)
            {
                if (_log != null) { _log.LogWarning("[Core] Identity probe failed: " + ex.Message); }
            }
        }
    }
}
