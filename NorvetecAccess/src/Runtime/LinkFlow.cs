using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using BepInEx.Logging;
using Norvetec.Access.Bridge;
using Norvetec.Access.Data;
using Norvetec.Access.Gate;
using Norvetec.Core;
using Norvetec.Core.Events;
using Norvetec.Core.Identity;

namespace Norvetec.Access.Runtime
{
    /// <summary>
    /// First-contact flow + post-link welcome + link-instruction application (tier 1).
    ///
    /// Server-side only. Does not touch DiscordRole, factions, or obligations.
    ///
    /// Grace and reminders:
    ///  - Chat lines are delivered via the server chat-RPC helper (server messages must route
    ///    as sender = recipient character identity to reach the client - a zero sender gets
    ///    dropped as unknown in Chat.RPC_ChatMessage and players never see it).
    ///  - After grace expires and KickUnlinkedPlayers is on, the peer is removed via ZNet.InternalKick
    ///    (server-side kick of one peer) and the local link state for the player is forgotten.
    /// </summary>
    public class LinkFlow
    {
        /// <summary>
        /// Thirty characters over six positions gives 30^6 = 729,000,000 possible codes, each
        /// character drawn independently with no retry on collision.
        /// </summary>
        private const string CodeAlphabet = "23456789ABCDEFGHJKMNPQRSTVWXYZ"; // no 0/O, 1/I/l
        private const int CodeLength = 6;
        private const int CodeTtlMinutes = 120;
        // The server sees the player while the character is still spawning, so the chat-RPC helper
        // warns "No character user id for peer ..." and drops the message until the player is
        // actually in. The gate therefore waits a short buffer after the character user id first
        // shows up before sending anything.
        private const float ChatReadyBufferSeconds = 6f;
        private readonly HuginBridge _bridge;
        private readonly ManualLogSource _log;

        // Per-player throttle for bridge-unconfigured / code-registration failure warnings, so a
        // misconfigured server doesn't spam the log once per (re)join.
        private const float BridgeWarnSeconds = 300f;
        /// <summary>
        /// Every dictionary below is keyed by StablePlayerId.Value, and ForgetPlayer must remove an
        /// id from each of them, or a rejoining player keeps stale grace or reminder state.
        /// </summary>
        private readonly HashSet<string> _offered = new HashSet<string>(); // stable value, codes already issued this run
        private readonly Dictionary<string, float> _characterReadySince = new Dictionary<string, float>(); // unscaledTime first seen
        private readonly Dictionary<string, float> _graceStarted = new Dictionary<string, float>(); // first seen unlinked
        private readonly Dictionary<string, string> _lastCode = new Dictionary<string, string>(); // for periodic reminder
        private readonly Dictionary<string, float> _lastReminderAt = new Dictionary<string, float>();
        private readonly Dictionary<string, float> _lastBridgeWarn = new Dictionary<string, float>();
        /// <summary>
        /// Returns true at most once per player every BridgeWarnSeconds, and stamps the time as it
        /// does so; a false result records nothing.
        /// </summary>
        private bool BridgeWarnDue(StablePlayerId id)
        {
            var now = UnityEngine.Time.unscaledTime;
            if (_lastBridgeWarn.TryGetValue(id.Value, out var last) && now - last < BridgeWarnSeconds) return false;
            _lastBridgeWarn[id.Value] = now;
            return true;
        }
        private const float ReminderIntervalSeconds = 120f;
        private const float BurstReminderIntervalSeconds = 7f;
        /// <summary>
        /// The first six reminders go out about every 7 seconds, roughly 42 seconds in all, and
        /// after that the interval widens to 120 seconds.
        /// </summary>
        private const int BurstReminderCount = 6;
        private readonly Dictionary<string, int> _burstRemindersSent = new Dictionary<string, int>();

        public LinkFlow(HuginBridge bridge, ManualLogSource log)
        {
            _bridge = bridge;
            _log = log;
        }

        /// <summary>
        /// Clears every per-player entry, so the next OfferLinkIfUnlinked for this id starts fresh:
        /// new ready buffer, new grace start and new code. Invalid ids are ignored.
        /// </summary>
        public void ForgetPlayer(StablePlayerId id)
        {
            if (!id.IsValid) return;
            _offered.Remove(id.Value);
            _graceStarted.Remove(id.Value);
            _lastCode.Remove(id.Value);
            _lastReminderAt.Remove(id.Value);
            _lastBridgeWarn.Remove(id.Value);
            _characterReadySince.Remove(id.Value);
            _burstRemindersSent.Remove(id.Value);
        }

        /// <summary>Per-tick: grace countdown, late reminder, and kick-on-grace-expiry.</summary>
        public void TickGrace(StablePlayerId id, long peerId, long characterUserId, string characterName)
        {
            if (!id.IsValid) return;
            // _lastCode is only set once the bridge accepts a code, so a player without a
            // registered code is never reminded or kicked from here.
            if (!_lastCode.TryGetValue(id.Value, out var code)) return; // no unlink code in flight
            // A missing entry leaves graceStarted at 0, so elapsed becomes the full unscaledTime
            // since startup.
            _graceStarted.TryGetValue(id.Value, out var graceStarted);
            bool kickEnabled = AccessPlugin.KickUnlinkedPlayers != null && AccessPlugin.KickUnlinkedPlayers.Value;
            // Clamped to at least 60 seconds, so a zero or negative LinkGraceMinutes still allows
            // one minute before the kick.
            float graceSeconds = Math.Max(60f, AccessPlugin.LinkGraceMinutes.Value * 60f);
            float elapsed = UnityEngine.Time.unscaledTime - graceStarted;

            if (kickEnabled && elapsed >= graceSeconds)
            {
                _log.LogInfo("[Access] Kicking unlinked player '" + characterName + "' (" + id + ") after " + AccessPlugin.LinkGraceMinutes.Value + " min grace.");
                // The chat goes out before the kick, so the peer is still connected to receive it.
                ChatCommands.SendServerMessage(peerId, characterUserId, "Time's up - you haven't linked Discord yet. Rejoin any time for a new code.");
                ServerPeers.KickPeer(peerId, characterName, _log);
                // Forgetting after the kick means a rejoin gets a new code and a new grace window.
                ForgetPlayer(id);
                return;
            }

            _burstRemindersSent.TryGetValue(id.Value, out int sent);
            float reminderInterval = sent < BurstReminderCount ? BurstReminderIntervalSeconds : ReminderIntervalSeconds;

            // Gaps are measured from the last reminder or from the welcome line, which also stamps
            // _lastReminderAt, so the first reminder comes one interval after the code is offered.
            if (_lastReminderAt.TryGetValue(id.Value, out var last) && UnityEngine.Time.unscaledTime - last < reminderInterval) return;
            _lastReminderAt[id.Value] = UnityEngine.Time.unscaledTime;
            if (sent < BurstReminderCount) _burstRemindersSent[id.Value] = sent + 1;
            string suffix = string.Empty;
            if (kickEnabled)
            {
                float remaining = graceSeconds - elapsed;
                // Minutes are truncated and floored at 1. For example, 90 seconds remaining shows
                // "1", and 0 to 59 seconds also shows "1".
                suffix = "  (" + Math.Max(1, (int)(remaining / 60f)) + " minute(s) left before disconnect.)";
            }
            ChatCommands.SendServerMessage(peerId, characterUserId, "Still not linked. Your code is  " + code + "  - run  /claim " + code + "  in the Norvetec Discord." + suffix);
        }

        /// <summary>Issues a single link code + first-join chat to a peer with no DiscordLink.</summary>
        public void OfferLinkIfUnlinked(StablePlayerId id, long peerId, long characterUserId, string characterName)
        {
            if (!id.IsValid) return;
            // _offered is set as soon as the request is sent, before the bridge replies, so polls
            // arriving in the meantime do not issue a second code.
            if (_offered.Contains(id.Value)) return;

            // Already linked: nothing to do, ever again.
            var existing = AccessStores.Links.Load(id.Value);
            // Linked players are marked as offered, so the link store is not loaded again on later
            // polls in this run.
            if (existing != null) { _offered.Add(id.Value); return; }

            // Character identity is not resolved until the player has fully entered the world.
            if (characterUserId == 0) return;

            // Character needs to be ready to receive chat and Discord link instructions
            if (!_characterReadySince.TryGetValue(id.Value, out float readyAt))
            {
                _characterReadySince[id.Value] = UnityEngine.Time.unscaledTime;
                return;
            }
            if (UnityEngine.Time.unscaledTime - readyAt < ChatReadyBufferSeconds) return;

            // Grace starts when the player is ready for chat, not when they connect, and it is set
            // only once. It also starts when the bridge is unconfigured, but with no code
            // registered TickGrace never acts on it.
            if (!_graceStarted.ContainsKey(id.Value)) _graceStarted[id.Value] = UnityEngine.Time.unscaledTime;

            if (!_bridge.Configured)
            {
                if (BridgeWarnDue(id) && _log != null) _log.LogWarning("[Access] " + characterName + " is unlinked but the bridge is not configured, so no code can be issued.");
                return;
            }

            var code = GenerateCode();
            // Marked before the callback runs. A failure removes the mark again, so a later poll
            // retries with a new code.
            _offered.Add(id.Value);
            _bridge.OfferLinkCode(code, id.Value, characterName, CodeTtlMinutes,
                (ok, reason) =>
                {
                    if (!ok)
                    {
                        _offered.Remove(id.Value);
                        // The failure chat is throttled together with the log warning, so a player
                        // sees it at most once per BridgeWarnSeconds.
                        if (BridgeWarnDue(id))
                        {
                            if (_log != null) _log.LogWarning("[Access] Could not register a link code for " + characterName + ": " + reason);
                            ChatCommands.SendServerMessage(peerId, characterUserId, "Account linking is temporarily unavailable. Please try again later.");
                        }
                        return;
                    }
                    _log.LogInfo("[Access] Offered link code to " + characterName + " (" + id + ")");
                    // Storing the code is what lets TickGrace run reminders and the kick for this
                    // player.
                    _lastCode[id.Value] = code;
                    // Stamped here so the first reminder does not repeat the welcome line right
                    // away.
                    _lastReminderAt[id.Value] = UnityEngine.Time.unscaledTime;
                    var sb = new System.Text.StringBuilder();
                    sb.Append("Welcome, ").Append(characterName).Append("! Your Norvetec link code is ").Append(code).Append(" - run /claim ").Append(code).Append(" in the Norvetec Discord.");
                    var invite = AccessPlugin.DiscordInviteUrl != null ? AccessPlugin.DiscordInviteUrl.Value : string.Empty;
                    if (!string.IsNullOrEmpty(invite)) sb.Append(" Not in the Discord? ").Append(invite);
                    if (AccessPlugin.KickUnlinkedPlayers != null && AccessPlugin.KickUnlinkedPlayers.Value)
                        sb.Append(" You have ").Append(AccessPlugin.LinkGraceMinutes.Value).Append(" min to link before disconnect.");
                    ChatCommands.SendServerMessage(peerId, characterUserId, sb.ToString());
                });
        }

        /// <summary>
        /// Applies a single link instruction: persists the DiscordLink, records the Discord id on
        /// the player, publishes DiscordLinkedEvent and welcomes the player if online. Does NOT
        /// touch faction membership, obligations, or DiscordRole.
        /// </summary>
        public bool ApplyLinkInstruction(string stablePlayerIdValue, string discordId)
        {
            if (string.IsNullOrEmpty(stablePlayerIdValue) || string.IsNullOrEmpty(discordId))
            {
                _log.LogWarning("[Access] link instruction missing player or discord id; skipping.");
                return false;
            }
            // Only empty strings are rejected above. Whatever FromPersistedString returns is used
            // as it is, with no IsValid check.
            var id = StablePlayerId.FromPersistedString(stablePlayerIdValue);

            var link = new DiscordLink
            {
                SchemaVersion = 1,
                StablePlayerIdValue = id.Value,
                DiscordId = discordId,
                LinkedAtUtc = DateTime.UtcNow,
                CharacterNameAtLink = LookupOnlineName(id),
            };
            // On a save failure nothing else changes: grace state, the Discord id and the event
            // all stay untouched, and false is returned.
            try { AccessStores.Links.Save(id.Value, link); }
            catch (System.Exception e) { _log.LogError("[Access] Could not persist DiscordLink for " + id + ": " + e); return false; }

            // Clears _lastCode, so TickGrace stops reminding and will not kick a player who is now
            // linked.
            ForgetPlayer(id);
            NorvetecCore.Players.SetLinkedDiscordId(id, discordId);
            NorvetecCore.Events.Publish(new DiscordLinkedEvent("Access", id, discordId));
            _log.LogInfo("[Access] LINKED " + id + " -> discord:" + discordId);

            // A welcome is sent only when the player is online. If the character id is still 0,
            // SendServerMessage logs and drops it.
            if (FindPeer(id, out long peerId, out long charUserId) && peerId != 0)
                ChatCommands.SendServerMessage(peerId, charUserId, "Discord linked. Welcome to Norvetec.");
            return true;
        }

        private string GenerateCode()
        {
            char[] chars = new char[CodeLength];
            // RandomNumberGenerator.GetInt32 returns a uniform index in [0, 30), so every
            // character is equally likely.
            for (int i = 0; i < CodeLength; i++) chars[i] = CodeAlphabet[RandomNumberGenerator.GetInt32(CodeAlphabet.Length)];
            return new string(chars);
        }

        private string LookupOnlineName(StablePlayerId id)
        {
            try
            {
                foreach (var p in ZNet.instance.GetPlayerList())
                    if (StablePlayerId.FromPlatformUserId(p.m_userInfo.m_id) == id) return p.m_name;
            }
            catch { /* fall through */ }
            return null;
        }

        /// <summary>
        /// Resolves the live ZNetPeer for a StablePlayerId. Server-side only.
        /// Failures are treated as "not found", so a missing peer just means the auxiliary
        /// messages get skipped quietly.
        /// </summary>
        private bool FindPeer(StablePlayerId id, out long peerId, out long characterUserId)
        {
            return ServerPeers.TryFind(id, out peerId, out characterUserId);
        }
    }
}
