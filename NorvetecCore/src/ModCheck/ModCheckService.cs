/*
 * Checks that players' clients run the required plugins, using a nonce challenge and answer over
 * the Core message channel. On the server, a Ticker calls Sweep every five seconds. Sweep keeps
 * one CheckState per connected player id with a linked Discord account, resends that player's
 * nonce on each pass, warns once and kicks after the grace period. On the client, OnChallenge
 * answers with the nonce and a "guid=version" list. OnResponse on the server marks the state
 * verified when the nonce matches and no required plugin is missing. Both sides share static
 * dictionaries, and handlers only receive messages after Init has registered them.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using Norvetec.Core.Events;
using Norvetec.Core.Identity;
using Norvetec.Core.Networking;
using UnityEngine;

namespace Norvetec.Core.ModCheck
{
    /// <summary>Client mod check. Server: while RequireClientMods is on, every connected player with a linked Discord account is
    /// challenged with a nonce; an answer listing all required plugins verifies the player, otherwise the player is warned and,
    /// once the grace has run out, disconnected via ZNet.InternalKick(ZNetPeer). Client: answers the challenge with the
    /// registered plugins plus every plugin the chainloader knows.</summary>
    public static class ModCheckService
    {
        /// <summary>
        /// Keyed by StablePlayerId.Value and locked on itself; entries are created only by Sweep,
        /// and OnResponse ignores senders without an entry.
        /// </summary>
        private static readonly Dictionary<string, CheckState> _states = new Dictionary<string, CheckState>();
        /// <summary>
        /// Keys are case-insensitive, so registering the same GUID with different casing overwrites
        /// the earlier version.
        /// </summary>
        private static readonly Dictionary<string, string> _clientPlugins = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static ManualLogSource _log;
        /// <summary>
        /// Resolved lazily on the first kick and cached; a failed lookup stays null and is retried
        /// on the next kick.
        /// </summary>
        private static System.Reflection.MethodInfo _miInternalKick;

        /// <summary>Registers Core as a client plugin and hooks the challenge and response handlers.</summary>
        public static void Init(ManualLogSource log)
        {
            _log = log;
            // This puts Core's own GUID in every client answer, which matches the fallback in
            // RequiredCsv.
            RegisterClientPlugin(NorvetecCore.PluginGuid, NorvetecCore.PluginVersion);
            NorvetecCore.Messages.RegisterHandler("Core", "ModCheckChallenge", OnChallenge);
            NorvetecCore.Messages.RegisterHandler("Core", "ModCheckResponse", OnResponse);
        }

        /// <summary>Records a plugin's GUID and version for the client's answer to the challenge.</summary>
        public static void RegisterClientPlugin(string guid, string version)
        {
            if (string.IsNullOrEmpty(guid))
            {
                return;
            }
            // A null version is recorded as "?".
            _clientPlugins[guid] = version ?? "?";
        }

        private static bool Required()
        {
            // Any failure reading the setting counts as off, so the sweep does nothing rather than
            // kicking.
            try { return NorvetecCore.RequireClientMods != null && NorvetecCore.RequireClientMods.Value; }
            catch (Exception) { return false; }
        }

        private static double GraceSeconds()
        {
            try
            {
                int minutes = NorvetecCore.ModCheckGraceMinutes != null ? NorvetecCore.ModCheckGraceMinutes.Value : 10;
                // A missing setting defaults to 10 minutes, which gives 600 s. A setting of 0
                // gives Math.Max(60, 0) = 60 s, and an exception also falls back to 600 s.
                return Math.Max(60d, minutes * 60d); // never less than one minute
            }
            catch (Exception) { return 600d; }
        }

        private static string RequiredCsv()
        {
            // Without a configured list, only Core itself is required.
            try { return NorvetecCore.ModCheckRequiredPlugins != null ? NorvetecCore.ModCheckRequiredPlugins.Value : NorvetecCore.PluginGuid; }
            catch (Exception) { return NorvetecCore.PluginGuid; }
        }

        private static void OnChallenge(MessageEnvelope envelope) // client
        {
            try
            {
                // Only a running server returns early; when ZNet.instance is null the client still
                // answers.
                if (ZNet.instance != null && ZNet.instance.IsServer()) { return; }
                // A null payload becomes an empty package, so ReadString fails and the handler
                // returns without answering.
                var reader = new ZPackage(envelope.PayloadBytes ?? new byte[0]);
                string nonce = string.Empty;
                try { nonce = reader.ReadString(); } catch (Exception) { return; }
                if (string.IsNullOrEmpty(nonce)) { return; }
                var plugins = new List<string>();
                // Copied under the lock so the list can be built and sent without holding it.
                lock (_clientPlugins) { foreach (KeyValuePair<string, string> kv in _clientPlugins) { plugins.Add(kv.Key + "=" + kv.Value); } }
                // Complete the list from the chainloader's plugin table, skipping plugins already registered; capped.
                try
                {
                    int count = 0;
                    // Adds at most 100 chainloader plugins that were not registered explicitly,
                    // skipping entries without metadata or GUID. The joined result looks like
                    // "guidA=1.0;guidB=?".
                    foreach (PluginInfo pi in Chainloader.PluginInfos.Values)
                    {
                        if (pi == null || pi.Metadata == null) { continue; }
                        string guid = pi.Metadata.GUID ?? string.Empty;
                        if (guid.Length == 0 || _clientPlugins.ContainsKey(guid)) { continue; }
                        string version = pi.Metadata.Version != null ? pi.Metadata.Version.ToString() : "?";
                        plugins.Add(guid + "=" + version);
                        if (++count >= 100) { break; }
                    }
                }
                catch (Exception) { /* best-effort */ }
                var response = new ZPackage();
                response.Write(nonce);
                response.Write(string.Join(";", plugins.ToArray()));
                var envelopeOut = new MessageEnvelope
                {
                    ProtocolVersion = 1,
                    Category = "Core",
                    MessageType = "ModCheckResponse",
                    SenderId = default(StablePlayerId),
                    SequenceNumber = 0,
                    PayloadBytes = response.GetArray()
                };
                NorvetecCore.Transport.SendToServer(envelopeOut);
            }
            catch (Exception) { /* a failed answer only means the server keeps waiting toward the grace */ }
        }

        private static void OnResponse(MessageEnvelope envelope) // server
        {
            try
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer()) { return; }
                StablePlayerId sender = envelope.SenderId;
                if (!sender.IsValid) { return; }
                CheckState state;
                // Only players the sweep has already challenged are evaluated; the lookup by
                // sender id comes before the payload is parsed.
                lock (_states) { if (!_states.TryGetValue(sender.Value, out state)) { return; } }
                string nonce = string.Empty, csv = string.Empty;
                try
                {
                    var reader = new ZPackage(envelope.PayloadBytes ?? new byte[0]);
                    nonce = reader.ReadString();
                    csv = reader.ReadString();
                }
                catch (Exception) { return; }
                // Because the same nonce is resent each sweep until the state is dropped, a late
                // answer to an earlier send still matches.
                if (string.IsNullOrEmpty(nonce) || !string.Equals(nonce, state.Nonce, StringComparison.Ordinal)) { return; } // stale or foreign nonce
                List<string> missing = ModCheckPolicy.MissingRequired(ModCheckPolicy.ParseVersions(csv), RequiredCsv());
                if (missing.Count > 0)
                {
                    if (_log != null) { _log.LogWarning("[Core] Mod check for " + sender.Value + " answered but is missing required plugins: " + string.Join(",", missing.ToArray()) + "."); }
                    return; // left unverified: the sweep keeps challenging until the grace runs out
                }
                // Once Verified is set, Sweep skips this player until the state is removed, when
                // they leave or unlink.
                lock (_states) { state.Verified = true; state.Versions = csv; }
                if (_log != null)
                {
                    _log.LogInfo("[Core] Client mods verified for " + sender.Value + " (" + csv + ").");
                    try // logged only
                    {
                        var extras = new List<string>();
                        // The prefix match ignores case, and the list is used only for this log
                        // line.
                        foreach (KeyValuePair<string, string> kv in ModCheckPolicy.ParseVersions(csv)) { if (!kv.Key.StartsWith("com.norvetec.", StringComparison.OrdinalIgnoreCase)) { extras.Add(kv.Key); } }
                        if (extras.Count > 0) { _log.LogInfo("[Core] " + sender.Value + " also runs non-Norvetec plugins: " + string.Join(",", extras.ToArray()) + " (logged only, never kicked)."); }
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }
        }

        /// <summary>Periodic server sweep, driven by Ticker. Runs only while RequireClientMods is on; only players with a
        /// linked Discord account are checked.</summary>
        internal static void Sweep()
        {
            try
            {
                if (!Required()) { return; }
                if (ZNet.instance == null || !ZNet.instance.IsServer()) { return; }
                List<ZNetPeer> peers;
                try { peers = ZNet.instance.GetConnectedPeers(); } catch (Exception) { return; }
                if (peers == null) { return; }
                // If two peers map to the same id, the last one wins in peerIds.
                var presentIds = new HashSet<string>();
                var peerIds = new Dictionary<string, long>();
                foreach (ZNetPeer peer in peers)
                {
                    if (peer == null) { continue; }
                    try
                    {
                        StablePlayerId id = PeerIdentity.FromPeer(peer);
                        if (!id.IsValid) { continue; }
                        presentIds.Add(id.Value);
                        peerIds[id.Value] = peer.m_uid;
                    }
                    catch (Exception) { }
                }
                double grace = GraceSeconds();
                DateTime now = DateTime.UtcNow;
                lock (_states)
                {
                    // Removing departed players means a rejoin starts with a new nonce and a full
                    // grace period.
                    var departed = new List<string>();
                    foreach (string key in _states.Keys) { if (!presentIds.Contains(key)) { departed.Add(key); } }
                    foreach (string key in departed) { _states.Remove(key); }
                }
                foreach (string idValue in presentIds)
                {
                    StablePlayerId sid;
                    try { sid = StablePlayerId.FromPersistedString(idValue); }
                    catch (Exception) { continue; }
                    bool linked = false;
                    try
                    {
                        IPlayerRecord rec = NorvetecCore.Players.GetById(sid);
                        linked = rec != null && !string.IsNullOrEmpty(rec.LinkedDiscordId);
                    }
                    catch (Exception) { continue; } // registry unavailable: never a reason to kick
                    if (!linked)
                    {
                        // Dropping the state means a player who links later gets a fresh grace
                        // rather than one counted from an earlier challenge.
                        lock (_states) { _states.Remove(idValue); }
                        continue;
                    }
                    CheckState state;
                    lock (_states)
                    {
                        if (!_states.TryGetValue(idValue, out state)) { state = new CheckState(); _states[idValue] = state; }
                    }
                    if (state.Verified) { continue; }
                    // The nonce and its timestamp are created only once per state, so the grace
                    // counts from the first challenge, not from each resend.
                    if (string.IsNullOrEmpty(state.Nonce)) { state.Nonce = Guid.NewGuid().ToString("N"); state.ChallengedAtUtc = now; }
                    double elapsed = (now - state.ChallengedAtUtc).TotalSeconds;
                    // Sent before the kick decision, so even the final pass gives the client one
                    // more chance to answer.
                    SendChallenge(peerIds, idValue, state.Nonce);
                    // The state is removed after a kick; if the same id is still present on a
                    // later sweep, checking starts over.
                    if (ModCheckPolicy.ShouldKick(elapsed, grace)) { KickPeer(idValue, peerIds); lock (_states) { _states.Remove(idValue); } continue; }
                    // Warned is set right after and passed back in, which limits the warning to
                    // one per state. With a grace of 600 s and 540 s elapsed, the event and the
                    // notice both report 60 seconds.
                    if (ModCheckPolicy.ShouldWarn(elapsed, grace, state.Warned))
                    {
                        state.Warned = true;
                        try { NorvetecCore.Events.Publish(new ClientModCheckWarningEvent("Core", sid, (int)(grace - elapsed))); }
                        catch (Exception) { }
                        long warnUid;
                        if (peerIds.TryGetValue(idValue, out warnUid)) { HudNotice.Send(warnUid, HudNotice.Center, "Your Norvetec plugins were not verified: you will be kicked in " + (int)(grace - elapsed) + " seconds. Install the Norvetec pack and rejoin.", _log); }
                    }
                }
            }
            catch (Exception ex)
            {
                if (_log != null) { _log.LogWarning("[Core] Mod-check sweep failed (open until next sweep): " + ex.Message); } // never kick on an error
            }
        }

        /// <summary>
        /// Peers whose uid is missing or 0 are skipped; the envelope carries the target player's id
        /// as SenderId.
        /// </summary>
        private static void SendChallenge(Dictionary<string, long> peerIds, string idValue, string nonce)
        {
            try
            {
                long uid;
                if (!peerIds.TryGetValue(idValue, out uid) || uid == 0) { return; }
                StablePlayerId target = StablePlayerId.FromPersistedString(idValue);
                var payload = new ZPackage();
                payload.Write(nonce ?? string.Empty);
                var envelope = new MessageEnvelope
                {
                    ProtocolVersion = 1,
                    Category = "Core",
                    MessageType = "ModCheckChallenge",
                    SenderId = target,
                    SequenceNumber = 0,
                    PayloadBytes = payload.GetArray()
                };
                NorvetecCore.Transport.Send(uid, envelope);
            }
            catch (Exception) { /* a failed send is retried next sweep until the grace expires */ }
        }

        private static void KickPeer(string idValue, Dictionary<string, long> peerIds)
        {
            try
            {
                long uid;
                if (!peerIds.TryGetValue(idValue, out uid) || uid == 0) { return; }
                // The peer is looked up again by uid at kick time, so a peer that disconnected
                // since the sweep began is skipped.
                ZNetPeer peer = ZNet.instance.GetPeer(uid);
                if (peer == null) { return; }
                // InternalKick is called through reflection with the ZNetPeer overload; an
                // exception from the lookup or the invoke lands in the catch below and is only
                // logged.
                if (_miInternalKick == null) { _miInternalKick = AccessTools.Method(typeof(ZNet), "InternalKick", new Type[] { typeof(ZNetPeer) }, null); }
                if (_miInternalKick == null)
                {
                    if (_log != null) { _log.LogError("[Core] ZNet.InternalKick(ZNetPeer) not found - cannot kick " + idValue + " for missing client mods. Valheim may have changed (R-008)."); }
                    return;
                }
                if (_log != null) { _log.LogWarning("[Core] Kicking " + idValue + ": client mods not verified within grace. Install the Norvetec pack and rejoin."); }
                _miInternalKick.Invoke(ZNet.instance, new object[] { peer });
            }
            catch (Exception ex) { if (_log != null) { _log.LogWarning("[Core] Mod-check kick failed for " + idValue + ": " + ex.Message); } }
        }

        /// <summary>
        /// Versions holds the last accepted plugin list and is written only by OnResponse.
        /// </summary>
        private sealed class CheckState { public string Nonce; public DateTime ChallengedAtUtc; public bool Warned; public bool Verified; public string Versions; }

        /// <summary>Runs the server sweep every five seconds.</summary>
        internal class Ticker : MonoBehaviour
        {
            /// <summary>
            /// Starts at 0, so the first server Update sweeps at once; unscaledTime keeps the
            /// five-second interval unaffected by Time.timeScale.
            /// </summary>
            private float _nextSweep;

            private void Update()
            {
                try
                {
                    if (ZNet.instance == null || !ZNet.instance.IsServer()) { return; }
                    if (Time.unscaledTime < _nextSweep) { return; }
                    _nextSweep = Time.unscaledTime + 5f;
                    Sweep();
                }
                catch (Exception) { }
            }
        }
    }
}
