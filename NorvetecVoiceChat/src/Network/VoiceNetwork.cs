/*
 * Sends local microphone chunks to nearby players over a routed RPC and plays chunks received from
 * others with distance-based volume. Initialize subscribes OnLocalAudioChunk to the capture's
 * event; each chunk is packed with the sender's ID, a sequence number, an optional name, the
 * sample rate and world position, then sent to the targets cached by RefreshTargets. Update
 * registers the receive handler once the RPC system exists, retrying every five seconds, resets
 * per-session state when it goes away and periodically prunes senders who left the scene.
 * OnReceiveVoiceData parses, filters and decodes incoming packets, hands samples to the playback
 * manager and counts each drop reason in the public counters.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Norvetec.VoiceChat.Audio;
using Norvetec.VoiceChat;
using Norvetec.Core;

namespace Norvetec.VoiceChat.Network
{
    public class VoiceNetwork : MonoBehaviour
    {
        public const string RpcName = "ProxChat_VoiceV1";
        public const byte PacketVersion = 1;
        /// <summary>
        /// Caps the compressed payload both when sending and when receiving; MaxWireBytes
        /// separately caps the whole received package.
        /// </summary>
        private const int MaxInboundBytes = 30000;
        private const float NameBroadcastInterval = 2f;

        /// <summary>
        /// Incoming sample rates must match one of these exactly; any other value drops the packet
        /// as invalid.
        /// </summary>
        private static readonly int[] AllowedSampleRates =
        {
            8000, 11025, 16000, 22050, 24000, 32000, 44100, 48000
        };

        private MicrophoneCapture _micCapture;
        private AudioPlaybackManager _playbackManager;
        private bool _registered;
        /// <summary>
        /// Starting at -10 makes the first interval check pass at once, so registration is tried on
        /// the first Update; the target refresh and prune timers start the same way.
        /// </summary>
        private float _lastRegisterAttempt = -10f;
        /// <summary>
        /// Last accepted sequence number per sender ID, used by IsSeqFresh to drop repeated or
        /// reordered packets.
        /// </summary>
        private readonly Dictionary<long, int> _lastSeq = new Dictionary<long, int>();
        private readonly Dictionary<long, string> _knownNames =
            new Dictionary<long, string>();
        private int _seq;
        private float _lastNameBroadcast;
        private float _lastTargetRefresh = -10f;
        /// <summary>
        /// Destinations for outgoing chunks, rebuilt at most every TargetRefreshInterval; it holds
        /// peer UIDs, ZRoutedRpc.Everybody alone, or nothing.
        /// </summary>
        private readonly List<long> _cachedTargets = new List<long>();
        private float _lastSenderPrune = -10f;
        /// <summary>
        /// Player IDs seen in the scene at the previous prune, compared with the current scene to
        /// find who left.
        /// </summary>
        private readonly HashSet<long> _lastKnownPlayerIds = new HashSet<long>();
        private float _lastSendWarn;
        private const float RegisterRetryInterval = 5f;
        private const float TargetRefreshInterval = 0.5f;
        private const float SenderPruneInterval = 1f;
        private const int MaxWireBytes = 32768;
        private const int MaxTrackedSenders = 512;

        public int SentPackets;
        public long SentBytes;
        public int RecvOk;
        public int RecvDroppedStale;
        public int RecvDroppedRange;
        public int RecvDroppedMuted;
        public int RecvDroppedInvalid;
        public int RecvDroppedSelf;

        private float _diagLastChunkTime;
        private float _diagMaxChunkGap;
        private int _diagChunkCount;
        private float _diagLastLogTime;
        private const float DiagLogInterval = 3f;
        private float _lastExcludeLog;
        /// <summary>
        /// Stale drops only cover backward steps down to this size; a larger backward jump is taken
        /// as the sender restarting its counter.
        /// </summary>
        private const int SeqRestartJump = 10000;
        private bool _lastAmHost;
        private bool _lastAmHostKnown;

        public void Initialize(MicrophoneCapture micCapture, AudioPlaybackManager playbackManager)
        {
            _micCapture = micCapture;
            _playbackManager = playbackManager;
            if (_micCapture != null)
            {
                // The only path by which chunks reach the sender; without a capture nothing is
                // sent, though receiving still works once Update registers the RPC.
                _micCapture.OnAudioChunkReady += OnLocalAudioChunk;
            }
        }

        /// <summary>
        /// Unsubscribing keeps the capture from calling into a destroyed component.
        /// </summary>
        private void OnDestroy()
        {
            if (_micCapture != null)
            {
                _micCapture.OnAudioChunkReady -= OnLocalAudioChunk;
            }
        }

        private void Update()
        {
            if (!_registered && ZRoutedRpc.instance != null
                && (Time.unscaledTime - _lastRegisterAttempt) >= RegisterRetryInterval)
            {
                _lastRegisterAttempt = Time.unscaledTime;
                try
                {
                    ZRoutedRpc.instance.Register<ZPackage>(RpcName, OnReceiveVoiceData);
                    _registered = true;
                    if (Plugin.Log != null)
                    {
                        Plugin.Log.LogInfo("[ProxChat] Voice RPC registered (ProxChat_VoiceV1).");
                    }
                }
                catch (Exception e)
                {
                    if (Plugin.Log != null)
                    {
                        Plugin.Log.LogWarning("[ProxChat] Voice RPC registration failed: " + e.Message);
                    }
                }
            }

            // When the RPC instance disappears, registration is reset so the handler is registered
            // on the next instance, and old sequence numbers are dropped so they cannot mark new
            // traffic as stale.
            if (_registered && ZRoutedRpc.instance == null)
            {
                _registered = false;
                _lastSeq.Clear();
                _knownNames.Clear();
                _cachedTargets.Clear();
                if (_playbackManager != null)
                {
                    try
                    {
                        _playbackManager.ClearAllVoices();
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            // Pruning runs once per second whether or not the RPC is registered.
            if ((Time.unscaledTime - _lastSenderPrune) >= SenderPruneInterval)
            {
                _lastSenderPrune = Time.unscaledTime;
                PruneDisconnectedSenders();
            }
        }

        private void OnLocalAudioChunk(byte[] compressedData, int sampleRate)
        {
            if (!_registered || ZRoutedRpc.instance == null)
            {
                return;
            }

            if (ZNet.instance == null)
            {
                return;
            }

            if (Player.m_localPlayer == null)
            {
                return;
            }

            if (Configuration.Enabled != null && !Configuration.Enabled.Value)
            {
                return;
            }

            if (compressedData == null || compressedData.Length == 0)
            {
                return;
            }

            // Oversized chunks are not sent at all, matching the receiver's limit.
            if (compressedData.Length > MaxInboundBytes)
            {
                return;
            }

            Vector3 myPos = Player.m_localPlayer.transform.position;
            long myId = Player.m_localPlayer.GetPlayerID();

            // Diagnostic: instrument the realtime mic-callback cadence so we can
            // tell whether chunks are being generated CONTINUOUSLY or in BURSTS.
            // Logged at Debug level every 3s.
            float chunkTime = Time.unscaledTime;
            // Zero means no chunk has been seen yet, so the first chunk records no gap. The
            // average assumes the window is exactly DiagLogInterval long: 60 chunks counted give
            // 3000 / 60 = 50 ms.
            if (_diagLastChunkTime != 0f)
            {
                float gap = chunkTime - _diagLastChunkTime;
                if (gap > _diagMaxChunkGap) _diagMaxChunkGap = gap;
            }
            _diagLastChunkTime = chunkTime;
            _diagChunkCount++;
            if (chunkTime - _diagLastLogTime >= DiagLogInterval)
            {
                _diagLastLogTime = chunkTime;
                if (Plugin.Log != null && _diagChunkCount > 0)
                {
                    Plugin.Log.LogDebug(string.Format(
                        "[ProxChat][SENDCB] chunks={0} avgIntervalMs={1:F1} maxGapMs={2:F1}",
                        _diagChunkCount,
                        (DiagLogInterval * 1000f) / _diagChunkCount,
                        _diagMaxChunkGap * 1000f));
                }
                _diagChunkCount = 0;
                _diagMaxChunkGap = 0f;
            }

            // Targets are refreshed only from the chunk path, so without microphone traffic the
            // cache is not updated.
            if ((Time.unscaledTime - _lastTargetRefresh) >= TargetRefreshInterval)
            {
                RefreshTargets(myPos);
                _lastTargetRefresh = Time.unscaledTime;
            }

            // Empty means RefreshTargets found no ready peer, so the chunk is dropped.
            if (_cachedTargets.Count == 0)
            {
                return;
            }

            // After int.MaxValue the increment wraps negative, so the counter restarts at 1;
            // receivers accept that because the backward jump exceeds SeqRestartJump.
            int seq = ++_seq;
            if (seq <= 0)
            {
                _seq = seq = 1;
            }

            float now = Time.unscaledTime;
            // The name is included at most once per NameBroadcastInterval, and receivers cache it
            // between broadcasts.
            bool includeName =
                (now - _lastNameBroadcast) >= NameBroadcastInterval;

            ZPackage pkg = new ZPackage();
            try
            {
                // Wire order is version, player ID, sequence, flags, optional name, sample rate,
                // data, then x, y, z; bit 0 of flags marks the name. OnReceiveVoiceData reads in
                // the same order, so both sides must change together.
                pkg.Write(PacketVersion);
                pkg.Write(myId);
                pkg.Write(seq);
                byte flags = 0;
                if (includeName)
                {
                    flags |= 1;
                }
                pkg.Write(flags);
                if (includeName)
                {
                    string playerName = Player.m_localPlayer.GetPlayerName() ?? "";
                    pkg.Write(playerName);
                    _lastNameBroadcast = now;
                }
                pkg.Write(sampleRate);
                pkg.Write(compressedData);
                pkg.Write(myPos.x);
                pkg.Write(myPos.y);
                pkg.Write(myPos.z);
            }
            catch (Exception e)
            {
                WarnSendThrottled("[ProxChat] Voice packet build failed: " + e.Message);
                return;
            }

            byte[] baseBytes;
            try
            {
                // Serialized once; each target then gets a fresh ZPackage over the same bytes, so
                // no routed call shares a package object with another.
                baseBytes = pkg.GetArray();
            }
            catch (Exception)
            {
                return;
            }

            int targetsSent = 0;
            foreach (long peerUid in _cachedTargets)
            {
                try
                {
                    var packageCopy = new ZPackage(baseBytes);
                    ZRoutedRpc.instance.InvokeRoutedRPC(
                        peerUid, RpcName, new object[] { packageCopy });
                    targetsSent++;
                }
                catch (Exception e)
                {
                    WarnSendThrottled("[ProxChat] Voice send failed: " + e.Message);
                    // The first failed send stops the loop, so the remaining targets miss this
                    // chunk; only successful sends are added to SentPackets and SentBytes.
                    break;
                }
            }

            SentPackets += targetsSent;
            SentBytes += (long)baseBytes.Length * targetsSent;
        }

        // Host uses IsReady; non-host authorityless mode has no ready member
        // connections but still needs a broadcast send path.
        private void RefreshTargets(Vector3 myPos)
        {
            // As host, lists ready non-server peers within twice the voice distance. Otherwise, or
            // if that list ends up empty, it uses ZRoutedRpc.Everybody, provided some peer is
            // ready or the peer list could not be read. With no ready peer the cache stays empty.
            _cachedTargets.Clear();
            float maxDist = Configuration.EffectiveMaxVoiceDistance;
            float maxDistSqr = maxDist * maxDist;
            bool peerListFailed = false;

            List<ZNetPeer> peers;
            try
            {
                peers = ZNet.instance.GetPeers();
            }
            catch (Exception e)
            {
                peers = null;
                // A failed peer query counts as having a ready peer, which forces the broadcast
                // fallback below.
                peerListFailed = true;
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogWarning(
                        "[ProxChat] ZNet.instance.GetPeers() threw, falling back to broadcast: " + e.Message);
                }
            }

            bool amHost;
            try
            {
                amHost = ZNet.instance.IsServer();
            }
            catch (Exception e)
            {
                amHost = false;
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogWarning(
                        "[ProxChat] ZNet.instance.IsServer() threw, treating as client: " + e);
                }
            }

            // Logs only a change after the first refresh, since _lastAmHostKnown is false until a
            // role has been recorded.
            if (_lastAmHostKnown && _lastAmHost != amHost && Plugin.Log != null)
            {
                Plugin.Log.LogInfo(string.Format(
                    "[ProxChat] Host/client role changed: amHost {0} -> {1} (ZNet.IsServer()={2}).",
                    _lastAmHost, amHost, amHost));
            }
            _lastAmHost = amHost;
            _lastAmHostKnown = true;

            bool anyReadyPeer = peerListFailed;
            if (peers != null && amHost)
            {
                // Multiplying the squared radius by 4 doubles the radius: with a 30 m voice
                // distance, 900 becomes 3600, so peers up to 60 m away are kept. The receiver
                // still applies the exact distance.
                float hostMaxDistSqr = maxDistSqr * 4f;
                foreach (var peer in peers)
                {
                    if (peer == null || peer.m_server)
                    {
                        continue;
                    }
                    bool ready;
                    try { ready = peer.IsReady(); }
                    catch (Exception) { ready = false; }
                    if (!ready)
                    {
                        continue;
                    }
                    anyReadyPeer = true;
                    // A reference position at or near the origin is treated as unknown, so that
                    // peer is kept rather than filtered on a meaningless distance.
                    if (peer.m_refPos.sqrMagnitude > 0.0001f)
                    {
                        if ((peer.m_refPos - myPos).sqrMagnitude > hostMaxDistSqr)
                        {
                            if (Plugin.Log != null && (Time.unscaledTime - _lastExcludeLog) >= 5f)
                            {
                                _lastExcludeLog = Time.unscaledTime;
                                Plugin.Log.LogInfo(string.Format(
                                    "[ProxChat] Host pre-filter excluded peer uid={0} name=\"{1}\" refPos={2} (my pos {3}) - beyond {4}m safety margin. Falling back to broadcast this cycle if this empties the list.",
                                    peer.m_uid, peer.m_playerName, peer.m_refPos, myPos, Mathf.Sqrt(hostMaxDistSqr)));
                            }
                            continue;
                        }
                    }
                    _cachedTargets.Add(peer.m_uid);
                }
                // Only a non-empty host list is used as is; an empty one falls through to the
                // broadcast check.
                if (_cachedTargets.Count > 0)
                {
                    return;
                }
            }
            else if (peers != null)
            {
                // Non-host clients only check that some connection is ready; delivery itself goes
                // to everybody.
                foreach (var peer in peers)
                {
                    if (peer == null)
                    {
                        continue;
                    }
                    bool ready;
                    try { ready = peer.IsReady(); }
                    catch (Exception) { ready = false; }
                    if (ready)
                    {
                        anyReadyPeer = true;
                        break;
                    }
                }
            }

            if (anyReadyPeer)
            {
                _cachedTargets.Add(ZRoutedRpc.Everybody);
                return;
            }

            if (Plugin.Log != null && (Time.unscaledTime - _lastExcludeLog) >= 5f)
            {
                _lastExcludeLog = Time.unscaledTime;
                Plugin.Log.LogInfo("[ProxChat] Send skipped: no ready peer connection exists at all.");
            }
        }

        /// <summary>
        /// Reads every field before filtering, so a truncated package throws and is counted as
        /// invalid by the outer catch. Drops then follow a fixed order: own echo, voice disabled,
        /// muted sender, stale sequence, bad rate or data, no local player, out of range and decode
        /// failure. Only a packet that passes them all reaches the playback manager.
        /// </summary>
        private void OnReceiveVoiceData(long sender, ZPackage pkg)
        {
            try
            {
                if (pkg == null)
                {
                    RecvDroppedInvalid++;
                    return;
                }

                int wire;
                try { wire = pkg.Size(); }
                catch (Exception) { RecvDroppedInvalid++; return; }
                // Rejects oversized packages before any field is read.
                if (wire < 0 || wire > MaxWireBytes)
                {
                    RecvDroppedInvalid++;
                    return;
                }

                byte version = pkg.ReadByte();
                if (version != PacketVersion)
                {
                    RecvDroppedInvalid++;
                    return;
                }

                long playerId = pkg.ReadLong();
                int seq = pkg.ReadInt();
                byte flags = pkg.ReadByte();

                string playerName = null;
                bool hasName = (flags & 1) != 0;
                if (hasName)
                {
                    playerName = pkg.ReadString();
                    RememberName(playerId, playerName);
                }
                else if (!_knownNames.TryGetValue(playerId, out playerName))
                {
                    // Reached only when the packet has no name and none is cached; the scene
                    // lookup caches what it finds, or a fallback.
                    playerName = ResolveNameFromScene(playerId);
                }

                int sampleRate = pkg.ReadInt();
                int len = pkg.ReadInt();
                // Lengths outside 1 to MaxInboundBytes are rejected before the data is read.
                if (len <= 0 || len > MaxInboundBytes)
                {
                    RecvDroppedInvalid++;
                    return;
                }
                byte[] compressedData = pkg.ReadByteArray(len);
                float worldX = pkg.ReadSingle();
                float worldY = pkg.ReadSingle();
                float worldZ = pkg.ReadSingle();

                // Drops this client's own voice when a broadcast echoes it back.
                if (Player.m_localPlayer != null && playerId == Player.m_localPlayer.GetPlayerID())
                {
                    RecvDroppedSelf++;
                    return;
                }

                if (Configuration.Enabled != null && !Configuration.Enabled.Value)
                {
                    return;
                }

                if (MuteList.IsMuted(playerId))
                {
                    RecvDroppedMuted++;
                    return;
                }

                // Runs after the self and mute checks, so dropped echoes and muted senders do not
                // update the stored sequence.
                if (!IsSeqFresh(playerId, seq))
                {
                    RecvDroppedStale++;
                    return;
                }

                if (!IsAllowedRate(sampleRate)
                    || compressedData == null || compressedData.Length == 0
                    || compressedData.Length > MaxInboundBytes)
                {
                    RecvDroppedInvalid++;
                    return;
                }

                if (Player.m_localPlayer == null)
                {
                    return;
                }

                Vector3 sourcePos = new Vector3(worldX, worldY, worldZ);
                float dist = Vector3.Distance(
                    Player.m_localPlayer.transform.position, sourcePos);
                float maxDist = Configuration.EffectiveMaxVoiceDistance;
                // Uses the straight-line distance between the listener and the position carried in
                // the packet.
                if (dist > maxDist)
                {
                    RecvDroppedRange++;
                    return;
                }

                float proxVol = CalculateProximityVolume(dist);

                float[] samples;
                try
                {
                    samples = AudioCompression.Decompress(
                        compressedData, 0, compressedData.Length);
                }
                catch (Exception)
                {
                    RecvDroppedInvalid++;
                    return;
                }

                if (_playbackManager != null)
                {
                    _playbackManager.PlayVoiceChunk(
                        playerId, playerName, sourcePos, samples, sampleRate, proxVol);
                }

                RecvOk++;
            }
            catch (Exception e)
            {
                RecvDroppedInvalid++;
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogDebug("[ProxChat] Voice packet parse failed: " + e.Message);
                }
            }
        }

        /// <summary>
        /// IDs present at the previous run but gone now lose their sequence and cached name, so a
        /// player who returns starts fresh. On the first run the previous set is empty, so the run
        /// only takes a snapshot.
        /// </summary>
        private void PruneDisconnectedSenders()
        {
            if (_lastSeq.Count == 0 && _knownNames.Count == 0)
            {
                return;
            }

            HashSet<long> nowPresent = null;
            try
            {
                nowPresent = new HashSet<long>();
                List<Player> players = Player.GetAllPlayers();
                for (int i = 0; i < players.Count; i++)
                {
                    if (players[i] == null)
                    {
                        continue;
                    }
                    nowPresent.Add(players[i].GetPlayerID());
                }
            }
            catch (Exception e)
            {
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogDebug("[ProxChat] PruneDisconnectedSenders scene query failed, skipping: " + e.Message);
                }
                // After a failed scene query the old snapshot is kept, and the next run compares
                // against it.
                return;
            }

            foreach (long tracked in _lastKnownPlayerIds)
            {
                if (nowPresent.Contains(tracked))
                {
                    continue;
                }
                bool hadSeq = _lastSeq.Remove(tracked);
                _knownNames.Remove(tracked);
                if (hadSeq && Plugin.Log != null)
                {
                    Plugin.Log.LogInfo("[ProxChat] Player " + tracked +
                        " left the scene - cleared voice sequence state so a rejoin is not treated as stale/replayed traffic.");
                }
            }

            _lastKnownPlayerIds.Clear();
            foreach (long id in nowPresent)
            {
                _lastKnownPlayerIds.Add(id);
            }
        }

        private bool IsSeqFresh(long playerId, int seq)
        {
            int last;
            if (!_lastSeq.TryGetValue(playerId, out last))
            {
                RememberSeq(playerId, seq);
                return true;
            }

            // With last = 500, a seq of 500 or 480 gives a delta of 0 or -20 and is dropped. A seq
            // of 1 after last = 20000 gives -19999, which is beyond SeqRestartJump, so it is
            // accepted as a restart; so is any positive delta.
            int delta = seq - last;
            if (delta <= 0 && delta >= -SeqRestartJump)
            {
                return false;
            }

            RememberSeq(playerId, seq);
            return true;
        }

        private void RememberSeq(long playerId, int seq)
        {
            // Beyond MaxTrackedSenders, a new sender clears the whole map rather than evicting one
            // entry, so every sender's next packet is taken as fresh.
            if (_lastSeq.Count > MaxTrackedSenders && !_lastSeq.ContainsKey(playerId))
            {
                _lastSeq.Clear();
            }
            _lastSeq[playerId] = seq;
        }

        private void WarnSendThrottled(string message)
        {
            // At most one send warning per five seconds; suppressed messages are dropped, not
            // queued.
            if ((Time.unscaledTime - _lastSendWarn) < 5f)
            {
                return;
            }
            _lastSendWarn = Time.unscaledTime;
            if (Plugin.Log != null)
            {
                Plugin.Log.LogWarning(message);
            }
        }

        private void RememberName(long playerId, string name)
        {
            // Names are cut to 64 characters, and the same clear-all cap as in RememberSeq bounds
            // the cache.
            if (name != null && name.Length > 64)
            {
                name = name.Substring(0, 64);
            }
            if (_knownNames.Count > MaxTrackedSenders && !_knownNames.ContainsKey(playerId))
            {
                _knownNames.Clear();
            }
            _knownNames[playerId] = name;
        }

        private static bool IsAllowedRate(int rate)
        {
            for (int i = 0; i < AllowedSampleRates.Length; i++)
            {
                if (AllowedSampleRates[i] == rate)
                {
                    return true;
                }
            }
            return false;
        }

        private string ResolveNameFromScene(long playerId)
        {
            try
            {
                List<Player> allPlayers = Player.GetAllPlayers();
                for (int i = 0; i < allPlayers.Count; i++)
                {
                    if (allPlayers[i] != null && allPlayers[i].GetPlayerID() == playerId)
                    {
                        string resolved = allPlayers[i].GetPlayerName();
                        RememberName(playerId, resolved);
                        return resolved;
                    }
                }
            }
            catch (Exception)
            {
            }
            // The fallback is cached like a real name, so later packets from this sender use it
            // until one carries a name or the entry is pruned.
            string fallback = "Player_" + playerId;
            RememberName(playerId, fallback);
            return fallback;
        }

        private static float CalculateProximityVolume(float distance)
        {
            // Uses 5 when the setting is not bound; a fade start beyond the maximum distance is
            // clamped to it.
            float fadeStart = Configuration.FadeStartDistance != null
                ? Configuration.FadeStartDistance.Value
                : 5.0f;
            float maxDist = Configuration.EffectiveMaxVoiceDistance;
            if (fadeStart > maxDist)
            {
                fadeStart = maxDist;
            }

            // If the fade start equals the maximum, these two returns cover every distance, so the
            // division below never gets a zero range.
            if (distance <= fadeStart)
                return 1.0f;
            if (distance >= maxDist)
                return 0.0f;

            // Linear fade: with a fade start of 5 and a maximum of 30, a distance of 17.5 gives 1
            // - 12.5 / 25 = 0.5.
            float fadeRange = maxDist - fadeStart;
            return 1.0f - ((distance - fadeStart) / fadeRange);
        }
    }
}
