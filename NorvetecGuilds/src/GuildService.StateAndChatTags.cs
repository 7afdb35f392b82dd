/*
 * Holds the guild service's shared static state, along with the server and client helpers for
 * guild notices and chat tags. On the server, two components each sweep every 5 seconds. One sends
 * a guild's newest announcement to players a few seconds after they are queued. The other notices
 * when a connected player's character enters a guild hall location and sends that player a
 * greeting notice. On the client, a one-shot requester asks the server for tag sync, and a Harmony
 * prefix on the game's chat handler adds the sender's cached guild tag and forwards the speaker's
 * own lines to the server. A separate provider answers group permission checks from guild
 * membership and rank authorization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Norvetec.Core.Authorization;
using Norvetec.Core.Chat;
using Norvetec.Core.Consent;
using BepInEx.Logging;
using HarmonyLib;
using Norvetec.Core.Identity;
using Norvetec.Core.Networking;
using Norvetec.Guilds.Data;
using UnityEngine;

namespace Norvetec.Guilds;

/// <summary>
/// Server-authoritative guild service. Clients send requests; the server validates them.
/// </summary>
public static partial class GuildService
{
    private static readonly Dictionary<string, Alliance> _alliances = new();
    private static readonly Dictionary<string, DateTime> PendingAllianceBreaks = new();
    private static readonly Dictionary<string, DateTime> _lastChannelChatAt = new();
    private static readonly Dictionary<string, DateTime> _lastPresenceSent = new();
    private static readonly Dictionary<string, DateTime> _forwardSeen = new();
    private static DateTime _lastDenyFeedback = DateTime.MinValue;
    internal static readonly Dictionary<string, DateTime> PendingDisbands = new();

    private static string _lastInfoQuery = string.Empty;

    /// <summary>
    /// Pairs short lowercase names with permission flags. Because this is an array, enumerating it
    /// yields the entries in the order written here.
    /// </summary>
    internal static readonly KeyValuePair<string, GuildPermission>[] PermissionNames =
    {
        new("invite", GuildPermission.InviteMembers),
        new("kick", GuildPermission.KickMembers),
        new("promote", GuildPermission.PromoteDemote),
        new("charter", GuildPermission.EditCharter),
        new("announce", GuildPermission.ManageAnnouncements),
        new("hall", GuildPermission.ManageHall),
        new("disband", GuildPermission.Disband),
        new("chat", GuildPermission.OfficerChat),
        new("chests", GuildPermission.HallContainers)
    };

    private class AllianceOfferPayload
    {
        public string ProposerGuildId;
    }

    internal class MotdBuffer : MonoBehaviour
    {
        /// <summary>
        /// A queued player becomes eligible after at least 6 seconds. With 5-second sweeps, the
        /// real delay falls between about 6 and 11 seconds: a player queued just after a sweep is
        /// checked 5 seconds later at about 5 seconds (not ready) and sent at about 10.
        /// </summary>
        internal const int MOTD_DELAY_SECONDS = 6;
        private const float SweepSeconds = 5f;

        private readonly Dictionary<string, DateTime> _pending = new();
        private float _nextSweep;

        /// <summary>
        /// Invalid ids are ignored. Enqueuing an id that is already pending overwrites its
        /// timestamp, so repeated enqueues restart its 6-second wait.
        /// </summary>
        internal void Enqueue(StablePlayerId id)
        {
            if (id.IsValid) _pending[id.Value] = DateTime.UtcNow;
        }

        private void Update()
        {
            try
            {
                // Only the server sends notices. The throttle uses unscaled time, so game time
                // scaling does not stretch or shrink the sweep interval.
                if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
                if (Time.unscaledTime < _nextSweep) return;
                _nextSweep = Time.unscaledTime + SweepSeconds;
                Sweep();
            }
            catch (Exception ex)
            {
                if (GuildService.Log != null) GuildService.Log.LogWarning("[Guilds] MOTD sweep failed: " + ex.Message);
            }
        }

        /// <summary>
        /// The connected set is built before any pending entry is touched. If enumerating peers
        /// throws, the sweep returns with the queue intact and retries on the next sweep.
        /// </summary>
        private void Sweep()
        {
            if (_pending.Count == 0) return;
            var now = DateTime.UtcNow;
            var connected = new HashSet<string>();
            try
            {
                var peers = ZNet.instance.GetConnectedPeers();
                if (peers != null)
                    foreach (var peer in peers)
                    {
                        if (peer == null) continue;
                        try
                        {
                            var sid = PeerIdentity.FromPeer(peer);
                            if (sid.IsValid) connected.Add(sid.Value);
                        }
                        catch (Exception _) { }
                    }
            }
            catch (Exception _) { return; }

            var ready = new List<string>();
            foreach (var kv in _pending)
                if ((now - kv.Value).TotalSeconds >= MOTD_DELAY_SECONDS) ready.Add(kv.Key);  
            foreach (var key in ready)
            {
                // A ready entry is removed before any check. A player who has disconnected, has no
                // guild, or has notices switched off gets nothing and is not retried.
                _pending.Remove(key);
                if (!connected.Contains(key)) continue;
                try 
                {
                    // A missing config entry, or one whose read throws, leaves notices enabled.
                    if (GuildsPlugin.GuildMotdOnLogin != null && !GuildsPlugin.GuildMotdOnLogin.Value) continue;
                }   
                catch (Exception _) { }

                var sid = StablePlayerId.FromPersistedString(key);
                if (!sid.IsValid) continue;
                var guild = FindGuildContaining(sid);
                if (guild == null || guild.Announcements.Count == 0) continue;

                // Takes the announcement with the latest PostedAtUtc. Because the descending sort
                // is stable, ties go to whichever comes first in the list.
                var latest = guild.Announcements.OrderByDescending(a => a.PostedAtUtc).FirstOrDefault();
                if (latest == null || string.IsNullOrEmpty(latest.Text)) continue;

                // The notice travels the same GuildChatMessage path as guild chat, with "Notice"
                // and an empty string as its second and third fields.
                GuildService.PushNotice(sid, "GuildChatMessage", GuildService.EncodeChatMessage(guild.Tag, "Notice", string.Empty, latest.Text));
            }
        }
    }

    internal class HallGreeter : MonoBehaviour
    {
        private const float SweepSeconds = 5f;

        /// <summary>
        /// _inside maps a player id value to the hall location the player was in at the last sweep.
        /// _lastGreet maps "playerId|locationId" to the time of the last greeting there.
        /// </summary>
        private readonly Dictionary<string, string> _inside = new();
        private readonly Dictionary<string, DateTime> _lastGreet = new();
        private float _nextSweep;

        private void Update()
        {
            try
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
                if (Time.unscaledTime < _nextSweep) return;
                _nextSweep = Time.unscaledTime + SweepSeconds;
                if (GuildsPlugin.HallGreetEnabled != null && !GuildsPlugin.HallGreetEnabled.Value) return;
                Sweep();
            }
            catch (Exception ex)
            {
                if (GuildService.Log != null) GuildService.Log.LogWarning("[Guilds] Hall greet sweep failed: " + ex.Message);
            }
        }

        private void Sweep()
        {
            List<ZNetPeer> peers;
            try { peers = ZNet.instance.GetConnectedPeers(); } catch (Exception _) { return; }
            if (peers == null) return;
            // Defaults to 300 seconds when the config entry is missing. Zero or a negative value
            // turns the cooldown off.
            var cooldown = GuildsPlugin.HallGreetCooldownSeconds != null ? GuildsPlugin.HallGreetCooldownSeconds.Value : 300;
            var now = DateTime.UtcNow;
            var seen = new HashSet<string>();

            foreach (var peer in peers)
            {
                if (peer == null) continue;
                StablePlayerId id;
                Vector3 pos;
                try
                {
                    id = PeerIdentity.FromPeer(peer);
                    // Peers without a spawned character or a character ZDO never reach seen. Their
                    // _inside entry is dropped at the end of the sweep, so their next hall
                    // sighting counts as an entry, subject to the cooldown.
                    if (!id.IsValid || peer.m_characterID.IsNone()) continue;
                    var zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
                    if (zdo == null) continue;
                    pos = zdo.GetPosition();
                }
                catch (Exception _) { continue; }
                seen.Add(id.Value);

                string inside = null;
                try
                {
                    foreach (var loc in Norvetec.Core.NorvetecCore.Locations.GetAt(pos))
                    {
                        if (loc == null || loc.Type != Norvetec.Core.Locations.LocationType.GuildHall) continue;
                        inside = loc.LocationId;
                        break;
                    }
                }
                catch (Exception _) { continue; }

                string previous;
                _inside.TryGetValue(id.Value, out previous);
                // Only a change acts. Staying in the same hall or staying outside does nothing,
                // and leaving clears the entry. Entering, or moving straight into a different
                // hall, goes on toward a greeting.
                if (inside == previous) continue;
                if (inside != null) _inside[id.Value] = inside; else _inside.Remove(id.Value);
                if (inside == null) continue;

                var key = id.Value + "|" + inside;
                DateTime last;
                // Example: cooldown 300, greeted at 12:00:00, re-entered at 12:03:00. The gap is
                // 180 < 300, so no greeting is sent, but _inside already records the hall, so
                // staying inside does not trigger one either.
                if (cooldown > 0 && _lastGreet.TryGetValue(key, out last) && (now - last).TotalSeconds < cooldown) continue;
                _lastGreet[key] = now;
                // Once more than 1024 keys exist, those older than one hour are pruned. If all of
                // them are newer, nothing is removed.
                if (_lastGreet.Count > 1024)
                {
                    var expired = new List<string>();
                    foreach (var kv in _lastGreet) if ((now - kv.Value).TotalHours > 1d) expired.Add(kv.Key);
                    foreach (var e in expired) _lastGreet.Remove(e);
                }
                Greet(id, inside);
            }

            // Forgets the hall state of players not seen this sweep, such as those who have
            // disconnected.
            var gone = new List<string>();
            foreach (var key in _inside.Keys) if (!seen.Contains(key)) gone.Add(key);
            foreach (var key in gone) _inside.Remove(key);
        }

        /// <summary>
        /// The greeting names the guild that owns the hall. isOwner means the player is a member of
        /// that guild, and the alliance check runs only for non-members. The package writes name,
        /// tag, isOwner and isAllied in that order, so the reader of HallGreetNotice must read them
        /// in the same order.
        /// </summary>
        private void Greet(StablePlayerId id, string locationId)
        {
            try
            {
                var loc = Norvetec.Core.NorvetecCore.Locations.GetById(locationId);
                if (loc == null || string.IsNullOrEmpty(loc.OwnerGuildId)) return;
                var guild = GuildService.LoadGuild(loc.OwnerGuildId);
                if (guild == null) return;

                var isOwner = GuildService.FindMember(guild, id.Value) != null;
                var isAllied = false;
                if (!isOwner)
                {
                    // A failure in the alliance lookup counts as not allied instead of cancelling
                    // the greeting.
                    try { var g = GuildService.FindGuildContaining(id); isAllied = g != null && GuildService.AreAllied(g.GuildId, guild.GuildId); }
                    catch (Exception _) { isAllied = false; }
                }

                var p = new ZPackage();
                p.Write(guild.Name ?? string.Empty);
                p.Write(guild.Tag ?? string.Empty);
                p.Write(isOwner);
                p.Write(isAllied);
                GuildService.PushNotice(id, "HallGreetNotice", p.GetArray());
            }
            catch (Exception ex)
            {
                if (GuildService.Log != null) GuildService.Log.LogWarning("[Guilds] Hall greet failed: " + ex.Message);
            }
        }
    }

    private class GuildLeadershipPayload
    {
        public string GuildId;
        public string ProposerIdValue;
    }

    private class GuildInvitePayload
    {
        public string GuildId;
        public string GuildName;
        public string GuildTag;
    }

    private class TagSyncRequester : MonoBehaviour
    {
        /// <summary>
        /// Sends at most one request per component instance. _firstSeenAt resets whenever the local
        /// player is absent, so the 6-second wait starts again after the player goes away.
        /// </summary>
        private bool _requested;
        private float _firstSeenAt;

        private void Update()
        {
            try
            {
                // Dedicated servers have no local player, so the component removes itself there.
                if (ZNet.instance != null && ZNet.instance.IsDedicated())
                {
                    Destroy(gameObject);
                    return;
                }

                if (_requested) return;
                if (Player.m_localPlayer == null)
                {
                    _firstSeenAt = 0f;
                    return;
                }

                if (_firstSeenAt <= 0f) _firstSeenAt = Time.time;
                // Example: the local player appears at Time.time 10. The request goes out on the
                // first frame at or after 16.
                if (Time.time - _firstSeenAt < 6f) return;

                _requested = true;
                SendToServer("RequestTagSync", EncodeSingleString(string.Empty), null);
            }
            catch (Exception _) { }
        }
    }

    internal class HallGuard
    {
        public float X;
        public float Z;
        public float Radius;
        public readonly HashSet<string> Allowed = new();
    }

    private static readonly Dictionary<long, string> TagCache = new();
    private static readonly Dictionary<string, string> TagColorCache = new();
    private static readonly List<HallGuard> HallGuardCache = new();
    private static DateTime _lastForward = DateTime.MinValue;

    /// <summary>
    /// Steps run in this order: authority, actor and guild lookup, founder check, payload read,
    /// color parse, update, history, save, broadcast, reply. Failures before the actor is known
    /// reply to the raw sender id; later failures reply to the actor.
    /// </summary>
    private static void OnTagColor(MessageEnvelope envelope)
    {
        if (!IsServerAuthority())
        {
            return;
        }

        StablePlayerId actorId;
        Guild guild;
        string error;
        if (!TryGetActorAndGuild(envelope, out actorId, out guild, out error))
        {
            ReplyResult(envelope.SenderId, "TagColorResult", false, error, string.Empty);
            return;
        }
        if (!IsFounderOf(guild, actorId))
        {
            ReplyResult(actorId, "TagColorResult", false, "Only the founder can recolor the tag.", string.Empty);
            return;
        }

        string text;
        if (!TryReadSingleString(envelope.PayloadBytes, out text, out error))
        {
            ReplyResult(actorId, "TagColorResult", false, error, string.Empty);
            return;
        }
        text = (text ?? string.Empty).Trim();

        string normalized = null;
        // "off" in any letter case clears the color to null, which is reported back as "default".
        // Any other text must pass GuardedHex, and a null result from it is treated as a
        // rejection.
        if (!string.Equals(text, "off", StringComparison.OrdinalIgnoreCase))
        {
            normalized = Norvetec.Core.Chat.ChatPipeline.GuardedHex(text);
            if (normalized == null)
            {
                ReplyResult(actorId, "TagColorResult", false, "Use #RRGGBB (e.g. #E8C15A) or 'off'.", string.Empty);
                return;
            }
        }

        // The guild object is changed and the history entry added before the save. When the save
        // fails, the caller gets an error and no tag sync goes out.
        guild.TagColorHex = normalized;
        AppendHistory(guild, "TagColorChanged", actorId, null, actorId.Value + " set the tag color to " + (normalized ?? "default") + ".");
        if (!TrySaveGuild(guild))
        {
            ReplyResult(actorId, "TagColorResult", false, "Server failed to save the guild. Try again.", string.Empty);
            return;
        }

        // Broadcasting comes only after a successful save, so clients only ever sync a color that
        // has been persisted.
        BroadcastTagSync();
        ReplyResult(actorId, "TagColorResult", true, null, normalized ?? "default");
    }

    /// <summary>
    /// Needs at least three arguments and sends the third as given. OnTagColor on the server does
    /// all validation.
    /// </summary>
    private static void HandleTagColor(string[] args)
    {
        if (args.Length < 3)
        {
            Print("Usage: /guild tagcolor <#RRGGBB|off>");
            return;
        }
        SendToServer("TagColor", EncodeSingleString(args[2]), null);
    }

    /// <summary>
    /// Looks up the game's Chat type and its OnNewChatMessage method by name. If either, or the
    /// prefix, cannot be found, the patch is skipped with a log entry. Exceptions are logged and
    /// never rethrown, so chat keeps working untagged. The Harmony instance is created once and
    /// reused.
    /// </summary>
    internal static void ApplyChatTagPatch()
    {
        try
        {
            var chatType = AccessTools.TypeByName("Chat");
            if (chatType == null)
            {
                if (Log != null) Log.LogInfo("[Guilds] No Chat type found - chat tags disabled (expected on dedicated servers).");
                return;
            }

            var target = AccessTools.Method(chatType, "OnNewChatMessage", null, null);
            if (target == null)
            {
                if (Log != null) Log.LogWarning("[Guilds] Chat.OnNewChatMessage not found - chat tags disabled. Game may have updated (R-008).");
                return;
            }

            // Harmony binds prefix parameters to the target method's parameters by name. Here text
            // is taken by ref so the prefix can rewrite the message before the game shows it.
            var prefix = AccessTools.Method(typeof(GuildService), "ChatTagPrefix", null, null);
            if (prefix == null)
            {
                if (Log != null) Log.LogWarning("[Guilds] ChatTagPrefix resolve failed - chat tags disabled.");
                return;
            }

            if (_chatTagHarmony == null)
            {
                _chatTagHarmony = new Harmony("com.norvetec.guilds.chattags");
            }
            _chatTagHarmony.Patch(target, new HarmonyMethod(prefix));
            if (Log != null) Log.LogInfo("[Guilds] Chat tag patch applied.");
        }
        catch (Exception ex)
        {
            if (Log != null) Log.LogWarning("[Guilds] Chat tag patch failed - tags disabled, chat unaffected: " + ex.Message);
        }
    }

    // Runs on every receiving client for every chat message. Do not throw or reorder text here; just prefix when cached.
    private static void ChatTagPrefix(ref string text, long senderID, Talker.Type type)
    {
        // Captured before any tagging, so the forwarded line never carries the guild tag.
        string original = text;
        // Forwarding runs before and outside the tagging try so a tagging failure or early return
        // still forwards; each step swallows its own exceptions so neither can break the game's
        // chat handler.
        try { MaybeForwardGlobalChat(senderID, type, original); }
        catch (Exception _) { }
        try
        {
            // Lines beginning with "[Discord] " are left untagged.
            if (!string.IsNullOrEmpty(text) && text.StartsWith("[Discord] "))
            {
                return;
            }

            if (TagCache.Count == 0)
            {
                return;
            }

            string tag;
            if (!TagCache.TryGetValue(senderID, out tag) || string.IsNullOrEmpty(tag))
            {
                return;
            }

            // Example: tag "NVT" and text "hello" become "[NVT] hello". A null text becomes "[NVT]
            // ".
            text = "[" + tag + "] " + (text ?? string.Empty);
        }
        catch (Exception _) { }
    }

    private static void MaybeForwardGlobalChat(long senderID, Talker.Type type, string text)
    {
        if (ZNet.instance != null && ZNet.instance.IsDedicated())
        {
            return;
        }

        // Only normal and shout lines are forwarded; every other chat type stays local.
        if (type != Talker.Type.Normal && type != Talker.Type.Shout)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(text) || text.StartsWith("[Discord] "))
        {
            return;
        }

        // Only the speaker's own client forwards a line; the server relays it under that sender's
        // identity.
        if (senderID != ZDOMan.GetSessionID())
        {
            return;
        }

        // Client-wide throttle: at most one forward every 2 seconds; messages inside the window are
        // dropped, not queued.
        if ((DateTime.UtcNow - _lastForward).TotalSeconds < 2)
        {
            return;
        }

        // The timestamp moves only when a line is actually sent, so a dropped line does not extend
        // the window.
        _lastForward = DateTime.UtcNow;
        var p = new ZPackage();
        // The payload is the sender id followed by the text, so the server's ForwardGlobalChat
        // reader must read them in that order.
        p.Write(senderID);
        p.Write(text);
        SendToServer("ForwardGlobalChat", p.GetArray(), null);
    }
}

/// <summary>
/// Authorization: the guild is the group and the stable player id is the actor.
/// </summary>
internal sealed class GuildAuthorizationProvider : IGroupAuthorizationProvider
{
    private const string IsMemberPermission = "IsMember";

    /// <summary>
    /// "IsMember" is matched exactly and answered by membership alone. Any other name must parse as
    /// a GuildPermission other than None and then goes through the guild's rank authorization. A
    /// missing guild, an unknown name or any thrown exception returns false with a reason.
    /// </summary>
    public bool HasPermission(string groupId, StablePlayerId actor, string permissionName, out string denyReason)
    {
        denyReason = null;
        try
        {
            var guild = GuildService.LoadGuild(groupId);
            if (guild == null) { denyReason = "No such guild."; return false; }
            if (string.Equals(permissionName, IsMemberPermission, StringComparison.Ordinal))
            {
                if (GuildService.FindMember(guild, actor.Value) != null) return true;
                denyReason = "Not a member of this guild.";
                return false;
            }
            GuildPermission perm;
            // Enum.TryParse with no ignoreCase argument is case-sensitive. "KickMembers" parses,
            // but the short names in PermissionNames, such as "kick", are rejected here.
            if (string.IsNullOrEmpty(permissionName) || !Enum.TryParse<GuildPermission>(permissionName, out perm) || perm == GuildPermission.None)
            {
                denyReason = "Unrecognised permission.";
                return false;
            }
            GuildMember ignoredMember;
            GuildRank ignoredRank;
            return GuildService.TryAuthorize(guild, actor, perm, out ignoredMember, out ignoredRank, out denyReason);
        }
        catch (Exception ex)
        {
            // An exception is logged with the actor and guild id and then reported as a denial,
            // never rethrown.
            if (GuildsPlugin.Log != null)
                GuildsPlugin.Log.LogWarning("[Guilds] GroupAuthorization check threw for '" + actor + "' on guild " + groupId + ": " + ex.Message);
            denyReason = "Authorization check failed.";
            return false;
        }
    }
}
