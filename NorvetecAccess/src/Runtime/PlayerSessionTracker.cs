using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Norvetec.Core;
using Norvetec.Core.Identity;
using UnityEngine;

namespace Norvetec.Access.Runtime
{
    /// <summary>
    /// Polls ZNet for the connected-player roster and converts it into the two things the rest of the
    /// server actually needs: a persisted SeenPlayer row per player, and a diffed
    /// PlayerConnected/PlayerDisconnectedEvent so later modules never poll on their own.
    ///
    /// Populating the registry from a live source only runs on the SERVER (ZNet.IsServer()), never on
    /// a client, and only when the bus is ready. Until a player joins, the registry stays empty -
    /// which is the honest answer, not a bug.
    ///
    /// ZNet.GetPlayerList() returns a List&lt;ZNet.PlayerInfo&gt; of the connected players. It can throw
    /// if the world is mid-teardown, so the whole poll is wrapped - a failed snapshot just means no
    /// diff this tick, never a crash.
    /// </summary>
    public class PlayerSessionTracker : MonoBehaviour
    {
        /// <summary>
        /// Every link-offer, reminder and grace step runs at most once per poll, so all timing in
        /// LinkFlow has about 2 seconds of granularity.
        /// </summary>
        const float PollIntervalSeconds = 2f;
        const float SeenPersistIntervalSeconds = 60f;

        readonly HashSet<string> _online = new HashSet<string>(); // stable id string
        readonly Dictionary<string, string> _names = new Dictionary<string, string>(); // stable id -> name
        readonly Dictionary<string, float> _lastPersist = new Dictionary<string, float>();
        readonly Dictionary<string, long> _peerIds = new Dictionary<string, long>(); // stable id -> ZNet peer m_uid
        readonly Dictionary<string, long> _characterUserIds = new Dictionary<string, long>(); // stable id -> ZNetPeer m_characterID.UserID (route-RPC destination)
        ManualLogSource _log;
        float _nextPoll;
        bool _roleDecided;
        bool _active;

        public void Initialize(ManualLogSource log)
        {
            _log = log;
        }

        void Update()
        {
            // The server or client role is decided once, on the first Update where ZNet.instance
            // exists, and never checked again. That first Update only decides and does not poll.
            if (!_roleDecided)
            {
                // Wait until ZNet actually exists before deciding who we are - a client boot
                // can run this Update before the world has spawned.
                if (ZNet.instance == null) return;
                _roleDecided = true;
                _active = DetermineIsServer();
                if (_active) _log.LogInfo("[Access] Player-session tracking ACTIVE. Registry population and PlayerConnected/Disconnected events are live.");
                else _log.LogInfo("[Access] Not the server - session tracking disabled (client instance).");
                return;
            }

            if (!_active) return;
            if (Time.unscaledTime < _nextPoll) return;
            // The next poll is scheduled before Poll runs, so a poll that throws still waits the
            // full interval.
            _nextPoll = Time.unscaledTime + PollIntervalSeconds;

            try
            {
                Poll();
            }
            catch (Exception e)
            {
                _log.LogDebug("[Access] Session poll threw (usually harmless): " + e.Message);
            }
        }

        bool DetermineIsServer()
        {
            try
            {
                return ZNet.instance != null && ZNet.instance.IsServer();
            }
            catch (Exception e)
            {
                _log.LogWarning("[Access] IsServer() check threw, assuming client: " + e.Message);
                return false;
            }
        }

        void Poll()
        {
            if (ZNet.instance == null) return;
            // Returning before the roster is read leaves _online unchanged, so connect and
            // disconnect diffs are deferred, not lost.
            if (!NorvetecCore.IsReady) return; // bus not ready yet - no events will be delivered

            List<ZNet.PlayerInfo> list = ZNet.instance.GetPlayerList();
            if (list == null) return;

            // Map each connected peer to its stable id this tick, so the link flow can route chat
            // and kicks to the right peer and character.
            _peerIds.Clear();
            _characterUserIds.Clear();
            try
            {
                foreach (ZNetPeer peer in ZNet.instance.GetConnectedPeers())
                {
                    if (peer == null || peer.m_socket == null) continue;
                    StablePlayerId pid = Norvetec.Access.Gate.JoinGate.ResolveHostName(peer.m_socket.GetHostName());
                    // Peers whose hostname does not resolve to a valid id are left out, and the
                    // link flow below then skips them.
                    if (!pid.IsValid) continue;
                    _peerIds[pid.Value] = peer.m_uid;
                    var charId = peer.m_characterID;
                    _characterUserIds[pid.Value] = charId.UserID;
                }
            }
            catch (Exception e)
            {
                _log.LogDebug("[Access] Peer enumeration failed this poll: " + e.Message);
            }

            var current = new HashSet<string>();

            foreach (var info in list)
            {
                StablePlayerId id = StablePlayerId.FromPlatformUserId(info.m_userInfo.m_id);
                if (!id.IsValid)
                {
                    // A player with no real platform id cannot be keyed.
                    _log.LogWarning("[Access] Player '" + (info.m_name ?? "?") + "' has no valid platform id; skipping session tracking for them.");
                    continue;
                }
                string key = id.Value;
                string name = info.m_name ?? string.Empty;
                current.Add(key);

                // This flag is true when the key was NOT online last poll,
                // meaning a new arrival.
                bool justArrived = !_online.Contains(key);
                // A player's first appearance never counts as a name change, because no previous
                // name exists.
                bool nameChanged = _names.TryGetValue(key, out var prevName) && prevName != name;
                _names[key] = name;

                // Persist registry data on arrivals and name changes, or periodically for everyone so
                // LastSeen stays roughly current. Position rides along since it is already in the
                // snapshot, and the seen file is a natural home for it.
                bool needsPersist = justArrived || nameChanged
                    || !_lastPersist.TryGetValue(key, out var last) || (Time.unscaledTime - last) >= SeenPersistIntervalSeconds;

                if (needsPersist)
                {
                    NorvetecCore.Players.UpsertSeen(id, name, info.m_position);
                    _lastPersist[key] = Time.unscaledTime;
                }

                if (justArrived)
                {
                    NorvetecCore.Players.SetOnline(id, true);
                    NorvetecCore.Events.Publish(new Norvetec.Core.Events.PlayerConnectedEvent("Access", id));
                    _log.LogInfo("[Access] CONNECTED '" + name + "' (" + key + ")");
                }
            }

            // Drive first-contact link offer + kick grace for every connected peer.
            if (AccessPlugin.Links != null)
            {
                foreach (var key in current)
                {
                    if (!_peerIds.TryGetValue(key, out long peerId)) continue;
                    _names.TryGetValue(key, out var nm);
                    _characterUserIds.TryGetValue(key, out long charUserId);
                    // OfferLinkIfUnlinked runs for every player before any TickGrace, so a code
                    // registered on this poll can be reminded on the same poll only if the bridge
                    // callback has already run.
                    AccessPlugin.Links.OfferLinkIfUnlinked(StablePlayerId.FromPersistedString(key), peerId, charUserId, nm ?? "traveller");
                }
                // Also re-tick grace so the kick-timer and reminders fire even when no
                // new connection happens on this poll.
                foreach (var key in current)
                {
                    if (!_peerIds.TryGetValue(key, out long peerId)) continue;
                    _names.TryGetValue(key, out var nm);
                    _characterUserIds.TryGetValue(key, out long charUserId);
                    AccessPlugin.Links.TickGrace(StablePlayerId.FromPersistedString(key), peerId, charUserId, nm ?? "traveller");
                }
            }

            // Detect disconnects: anything we thought was online that is no longer connected.
            foreach (var key in new List<string>(_online))
            {
                if (!current.Contains(key))
                {
                    StablePlayerId id = StablePlayerId.FromPersistedString(key);
                    NorvetecCore.Players.SetOnline(id, false);
                    NorvetecCore.Events.Publish(new Norvetec.Core.Events.PlayerDisconnectedEvent("Access", id));
                    _names.TryGetValue(key, out var name);
                    _log.LogInfo("[Access] DISCONNECTED '" + (name ?? "?") + "' (" + key + ")");
                    _names.Remove(key);
                    _lastPersist.Remove(key);
                    _peerIds.Remove(key);
                    _characterUserIds.Remove(key);
                    // Forgetting on disconnect resets grace, so a player who leaves and rejoins
                    // gets a fresh code and a fresh grace timer.
                    if (AccessPlugin.Links != null) AccessPlugin.Links.ForgetPlayer(id);
                }
            }

            // _online is replaced only after the diff, so the next poll compares against this
            // poll's roster.
            _online.Clear();
            foreach (var key in current) _online.Add(key);
        }

        void OnDestroy()
        {
            // Best-effort: clear the online flag so a direct save reads sensibly.
            if (!NorvetecCore.IsReady) return;
            foreach (var key in _online)
            {
                try { NorvetecCore.Players.SetOnline(StablePlayerId.FromPersistedString(key), false); }
                catch (Exception) { /* teardown race */ }
            }
        }
    }
}
