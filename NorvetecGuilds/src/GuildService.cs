/*
 * Handles guild, officer and global chat, guild presence notices, the online-members list, Discord
 * relay input and roster sync events, running on both the server and the client. Client commands
 * send a request with SendToServer. The server handler checks authority, membership, text and the
 * cooldown, then encodes a tag, sender, rank and text package and pushes it with PushNotice to
 * each online recipient. The client handlers print what arrives or report failures. The
 * dictionaries _lastPresenceSent, _lastChannelChatAt and _forwardSeen are shared across calls.
 * Nothing is handled until RegisterChatHandlers and the Subscribe methods have run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Norvetec.Core.Chat;
using Norvetec.Core.Events;
using Norvetec.Core.Identity;
using Norvetec.Core.Networking;
using Norvetec.Guilds.Data;
using Norvetec.Guilds.UI;

namespace Norvetec.Guilds
{
    public static partial class GuildService
    {
        /// <summary>
        /// Maps each "Guilds" message type to a handler. The three result types share OnChatResult.
        /// Both channel message types share OnChannelMessage, which picks its label and color from
        /// the envelope's MessageType. Server-side handlers return early unless IsServerAuthority
        /// passes, and client-side ones return on a dedicated server.
        /// </summary>
        internal static void RegisterChatHandlers()
        {
            Norvetec.Core.NorvetecCore.Messages.RegisterHandler("Guilds", "GuildChat", OnGuildChat);
            Norvetec.Core.NorvetecCore.Messages.RegisterHandler("Guilds", "GuildChatResult", OnChatResult);
            Norvetec.Core.NorvetecCore.Messages.RegisterHandler("Guilds", "GuildChatMessage", OnChannelMessage);
            Norvetec.Core.NorvetecCore.Messages.RegisterHandler("Guilds", "OfficerChat", OnOfficerChat);
            Norvetec.Core.NorvetecCore.Messages.RegisterHandler("Guilds", "OfficerChatResult", OnChatResult);
            Norvetec.Core.NorvetecCore.Messages.RegisterHandler("Guilds", "OfficerChatMessage", OnChannelMessage);
            Norvetec.Core.NorvetecCore.Messages.RegisterHandler("Guilds", "RequestGuildWho", OnRequestGuildWho);
            Norvetec.Core.NorvetecCore.Messages.RegisterHandler("Guilds", "RequestGuildWhoResult", OnGuildWhoResult);
            Norvetec.Core.NorvetecCore.Messages.RegisterHandler("Guilds", "ForwardGlobalChat", OnForwardGlobalChat);
            Norvetec.Core.NorvetecCore.Messages.RegisterHandler("Guilds", "ForwardGlobalChatResult", OnChatResult);
        }

        internal static void SubscribeRelayInbound()
        {
            // A failed subscription is logged as a warning and not rethrown, so the caller
            // continues without relay input.
            try
            {
                Norvetec.Core.NorvetecCore.Events.Subscribe<DiscordChatInboundEvent>(OnDiscordChatInbound);
            }
            catch (Exception ex)
            {
                if (Log != null) Log.LogWarning("[Guilds] Relay-inbound subscription failed: " + ex.Message);
            }
        }

        internal static void SubscribeMotd()
        {
            try { Norvetec.Core.NorvetecCore.Events.Subscribe<PlayerConnectedEvent>(OnPlayerConnectedMotd); }
            catch (Exception e) { if (Log != null) Log.LogWarning("[Guilds] MOTD subscription failed: " + e.Message); }
        }

        internal static void SubscribePresence()
        {
            // Both subscriptions share one try, so if the connect subscription throws, the
            // disconnect one is never attempted.
            try
            {
                Norvetec.Core.NorvetecCore.Events.Subscribe<PlayerConnectedEvent>(OnPlayerConnectedPresence);
                Norvetec.Core.NorvetecCore.Events.Subscribe<PlayerDisconnectedEvent>(OnPlayerDisconnectedPresence);
            }
            catch (Exception e) { if (Log != null) Log.LogWarning("[Guilds] Presence subscription failed: " + e.Message); }
        }

        private static void OnPlayerConnectedPresence(PlayerConnectedEvent evt)
        {
            // Presence notices are sent only from the server and only for a valid player id.
            if (evt == null || !evt.PlayerId.IsValid) return;
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            NotifyGuildPresence(evt.PlayerId, true);
        }

        private static void OnPlayerDisconnectedPresence(PlayerDisconnectedEvent evt)
        {
            if (evt == null || !evt.PlayerId.IsValid) return;
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            NotifyGuildPresence(evt.PlayerId, false);
        }

        internal static void NotifyGuildPresence(StablePlayerId player, bool joined)
        {
            // If reading the PresenceFeed setting throws, the exception is ignored and the notice
            // goes ahead as though the feed were enabled.
            try { if (GuildsPlugin.PresenceFeed != null && !GuildsPlugin.PresenceFeed.Value) return; } catch (Exception) { }
            try
            {
                DateTime now = DateTime.UtcNow;
                DateTime last;
                // One throttle per player covers both joins and leaves. For example, a connect
                // notice at 0 s suppresses a disconnect notice at 45 s, but one at 61 s is sent.
                if (_lastPresenceSent.TryGetValue(player.Value, out last))
                {
                    if ((now - last).TotalSeconds < 60) return;
                }

                Guild guild = FindGuildContaining(player);
                if (guild == null) return;
                // Hall activity is pushed before the display name is checked, so it still happens
                // when the name cannot be resolved, though not while the player is throttled.
                PushGroupActivityForHall(guild);
                string who = ResolveDisplayName(player);
                if (string.IsNullOrEmpty(who)) return;
                // The timestamp is stored only after a name is found, so a failed name lookup does
                // not use up the 60-second window.
                _lastPresenceSent[player.Value] = now;
                string msg = who + (joined ? " came online." : " went offline.");

                // The online set is built once per notice and checked for each member instead of
                // querying ZNet per member.
                HashSet<string> online = OnlinePlayerIds();
                foreach (GuildMember m in guild.Members)
                {
                    if (m == null || string.IsNullOrEmpty(m.StablePlayerIdValue)) continue;
                    if (string.Equals(m.StablePlayerIdValue, player.Value, StringComparison.Ordinal)) continue;
                    if (!online.Contains(m.StablePlayerIdValue)) continue;
                    StablePlayerId pid = StablePlayerId.FromPersistedString(m.StablePlayerIdValue);
                    if (!pid.IsValid) continue;
                    // The notice is sent as a GuildChatMessage with "Notice" as the sender and an
                    // empty rank, so clients print it in the guild channel. The player who joined
                    // or left is skipped above.
                    PushNotice(pid, "GuildChatMessage", EncodeChatMessage(guild.Tag, "Notice", string.Empty, msg));
                }
            }
            catch (Exception e) { if (Log != null) Log.LogWarning("[Guilds] Presence notice failed: " + e.Message); }
        }

        internal static bool IsOfficerRankId(string rankId)
        {
            // The match ignores case, so "Founder" and "OFFICER" are accepted. Any other rank id
            // returns false.
            return string.Equals(rankId, "founder", StringComparison.OrdinalIgnoreCase)
                || string.Equals(rankId, "officer", StringComparison.OrdinalIgnoreCase);
        }

        private static bool TryReadChatText(MessageEnvelope envelope, string resultType, StablePlayerId replyTo, out string clean)
        {
            clean = null;
            string text; string readError;
            // On every failure the reason goes to replyTo under resultType, and the caller only
            // has to return.
            if (!TryReadSingleString(envelope.PayloadBytes, out text, out readError))
            { ReplyResult(replyTo, resultType, false, readError, string.Empty); return false; }
            text = (text ?? string.Empty).Trim();
            if (text.Length == 0)
            { ReplyResult(replyTo, resultType, false, "Usage: /g <text>", string.Empty); return false; }
            // Length is checked after trimming but before the angle brackets are stripped, so the
            // cleaned text can be shorter than the limit that was checked.
            if (text.Length > GuildsPlugin.MaxGuildChatLength.Value)
            { ReplyResult(replyTo, resultType, false, "Message is too long (max " + GuildsPlugin.MaxGuildChatLength.Value + ").", string.Empty); return false; }
            // Every '<' and '>' is removed, so "<b>hi</b>" becomes "bhi/b". Text therefore cannot
            // form markup tags in the printed line.
            clean = text.Replace("<", string.Empty).Replace(">", string.Empty);
            return true;
        }

        private static bool TryChatThrottle(string channel, StablePlayerId actor, string resultType)
        {
            DateTime now = DateTime.UtcNow;
            int cooldown = GuildsPlugin.GuildChatCooldownSeconds.Value;
            // The key joins the channel and player, so the guild ("g") and officer ("o") cooldowns
            // are counted separately.
            string key = channel + ":" + actor.Value;
            DateTime last;
            // With a cooldown of 3 s and a last send at 10:00:00, a send at 10:00:02 is refused
            // and the stored time is left unchanged. A cooldown of 0 or less skips the check but
            // still records the time.
            if (cooldown > 0 && _lastChannelChatAt.TryGetValue(key, out last) && (now - last).TotalSeconds < cooldown)
            { ReplyResult(actor, resultType, false, "Slow down.", string.Empty); return false; }
            _lastChannelChatAt[key] = now;
            // Above 1024 entries, those older than an hour are removed. The keys are copied with
            // ToList first because removing while enumerating the dictionary would throw. If every
            // entry is recent, nothing is removed.
            if (_lastChannelChatAt.Count > 1024)
                foreach (string k in _lastChannelChatAt.Where(kv => (now - kv.Value).TotalSeconds > 3600).Select(kv => kv.Key).ToList())
                    _lastChannelChatAt.Remove(k);
            return true;
        }

        /// <summary>
        /// Builds the stable ids of peers currently in ZNet's player list. A peer whose id cannot
        /// be converted is skipped. Any other failure, such as a missing ZNet instance, returns
        /// whatever was collected, possibly an empty set, so callers then treat everyone as
        /// offline.
        /// </summary>
        private static HashSet<string> OnlinePlayerIds()
        {
            HashSet<string> online = new HashSet<string>();
            try
            {
                List<ZNet.PlayerInfo> list = ZNet.instance.GetPlayerList();
                if (list == null) return online;
                foreach (ZNet.PlayerInfo pi in list)
                {
                    try
                    {
                        StablePlayerId pid = StablePlayerId.FromPlatformUserId(pi.m_userInfo.m_id);
                        if (pid.IsValid) online.Add(pid.Value);
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }
            return online;
        }

        private static void OnGuildChat(MessageEnvelope envelope)
        {
            if (!IsServerAuthority()) return;
            StablePlayerId actor; Guild guild; string failReason;
            if (!TryGetActorAndGuild(envelope, out actor, out guild, out failReason))
            { ReplyResult(envelope.SenderId, "GuildChatResult", false, failReason, string.Empty); return; }
            string text;
            if (!TryReadChatText(envelope, "GuildChatResult", actor, out text)) return;
            // The throttle runs after text validation, so empty or oversized messages do not start
            // the cooldown.
            if (!TryChatThrottle("g", actor, "GuildChatResult")) return;
            GuildMember sender = FindMember(guild, actor.Value);
            GuildRank senderRank = RankOf(guild, sender);
            string senderName = ResolveDisplayName(actor);
            byte[] payload = EncodeChatMessage(guild.Tag, senderName, senderRank != null ? senderRank.Name : null, text);
            // The HashSet removes duplicate member ids. It includes the sender, so the sender
            // receives their own line back.
            int sent = FanOutToIds(new HashSet<string>(guild.Members.Select(m => m.StablePlayerIdValue)), "GuildChatMessage", payload);
            if (Log != null) Log.LogInfo("[Guilds] Guild chat from " + senderName + " [" + guild.Tag + "] to " + sent + " member(s).");

            // The published event carries the text with @everyone and @here neutralized, while
            // in-game members receive the text as typed.
            Norvetec.Core.NorvetecCore.Events.Publish(new GuildChatSentEvent(
                "Guilds", guild.GuildId, "guild", guild.Tag, actor, senderName, NeutralizePings(text)));
        }

        private static void OnOfficerChat(MessageEnvelope envelope)
        {
            if (!IsServerAuthority()) return;
            StablePlayerId actor; Guild guild; string failReason;
            if (!TryGetActorAndGuild(envelope, out actor, out guild, out failReason))
            { ReplyResult(envelope.SenderId, "OfficerChatResult", false, failReason, string.Empty); return; }
            GuildMember sender = FindMember(guild, actor.Value);
            // Officer access is checked before the text is read, so non-officers get "Officers
            // only." even for empty input.
            if (!HasOfficerAccess(guild, sender))
            { ReplyResult(actor, "OfficerChatResult", false, "Officers only.", string.Empty); return; }
            string text;
            if (!TryReadChatText(envelope, "OfficerChatResult", actor, out text)) return;
            if (!TryChatThrottle("o", actor, "OfficerChatResult")) return;
            GuildRank senderRank = RankOf(guild, sender);
            string senderName = ResolveDisplayName(actor);
            byte[] payload = EncodeChatMessage(guild.Tag, senderName, senderRank != null ? senderRank.Name : null, text);
            // Only members who pass HasOfficerAccess receive the line, which is the same test the
            // sender had to pass.
            int sent = FanOutToIds(new HashSet<string>(guild.Members.Where(m => HasOfficerAccess(guild, m)).Select(m => m.StablePlayerIdValue)),
                "OfficerChatMessage", payload);
            if (Log != null) Log.LogInfo("[Guilds] Officer chat from " + senderName + " [" + guild.Tag + "] to " + sent + " officer(s).");

            Norvetec.Core.NorvetecCore.Events.Publish(new GuildChatSentEvent(
                "Guilds", guild.GuildId, "officer", guild.Tag, actor, senderName, NeutralizePings(text)));
        }

        /// <summary>
        /// Returns how many listed ids were online and were pushed the payload. An exception stops
        /// the loop and returns the count reached so far.
        /// </summary>
        private static int FanOutToIds(HashSet<string> wantIds, string messageType, byte[] payload)
        {
            int sent = 0;
            try
            {
                HashSet<string> online = OnlinePlayerIds();
                foreach (string id in wantIds)
                {
                    if (!online.Contains(id)) continue;
                    PushNotice(StablePlayerId.FromPersistedString(id), messageType, payload);
                    sent++;
                }
            }
            catch (Exception e) { if (Log != null) Log.LogWarning("[Guilds] Channel fan-out failed: " + e.Message); }
            return sent;
        }

        internal static void PublishRosterSync(Guild guild, bool disbanded = false)
        {
            if (guild == null) return;
            try
            {
                List<GuildRosterMember> members = new List<GuildRosterMember>();
                // A disbanded guild is published with an empty member list and the disbanded flag
                // set.
                if (!disbanded)
                {
                    foreach (GuildMember m in guild.Members)
                    {
                        if (m == null) continue;
                        string discordId = string.Empty;
                        try
                        {
                            IPlayerRecord rec = Norvetec.Core.NorvetecCore.Players.GetById(
                                StablePlayerId.FromPersistedString(m.StablePlayerIdValue));
                            // DiscordId stays empty when there is no record, no linked account or
                            // the lookup throws, and the member is still included.
                            if (rec != null && !string.IsNullOrEmpty(rec.LinkedDiscordId))
                                discordId = rec.LinkedDiscordId;
                        }
                        catch (Exception) { }
                        members.Add(new GuildRosterMember
                        {
                            StablePlayerIdValue = m.StablePlayerIdValue,
                            DiscordId = discordId,
                            RankId = m.RankId,
                            DisplayName = m.DisplayNameCache
                        });
                    }
                }
                Norvetec.Core.NorvetecCore.Events.Publish(new GuildRosterSyncEvent(
                    "Guilds", guild.GuildId, guild.Name, guild.Tag, members, disbanded));
            }
            catch (Exception e) { if (Log != null) Log.LogWarning("[Guilds] Roster sync publish failed: " + e.Message); }
        }

        private static void OnDiscordChatInbound(DiscordChatInboundEvent evt)
        {
            if (evt == null || string.IsNullOrEmpty(evt.GuildId)) return;
            if (!IsServerAuthority()) return;
            Guild guild = LoadGuild(evt.GuildId);
            if (guild == null) return;

            // The sender counts as a member only if some member's linked Discord id equals
            // evt.DiscordId. Empty linked ids are skipped, so an empty evt.DiscordId never
            // matches.
            bool isMember = false;
            foreach (GuildMember m in guild.Members)
            {
                string linkedId = string.Empty;
                try { IPlayerRecord rec = Norvetec.Core.NorvetecCore.Players.GetById(StablePlayerId.FromPersistedString(m.StablePlayerIdValue)); if (rec != null) linkedId = rec.LinkedDiscordId ?? string.Empty; }
                catch (Exception) { }
                if (!string.IsNullOrEmpty(linkedId) && linkedId == evt.DiscordId) { isMember = true; break; }
            }
            if (!isMember)
            {
                if (Log != null) Log.LogDebug("[Guilds] Dropping Discord line from non-member " + evt.DiscordId);
                return;
            }

            // Angle brackets are stripped before trimming, the reverse of the in-game path.
            string text = (evt.Text ?? string.Empty).Replace("<", string.Empty).Replace(">", string.Empty).Trim();
            if (text.Length == 0) return;
            // Overlong Discord text is cut to the limit instead of refused. With a limit of 200, a
            // 250-character line keeps its first 200 characters.
            if (text.Length > GuildsPlugin.MaxGuildChatLength.Value) text = text.Substring(0, GuildsPlugin.MaxGuildChatLength.Value);

            // The sender is shown as the Discord display name plus " (Discord)", with an empty
            // rank. No GuildChatSentEvent is published for these lines.
            byte[] payload = EncodeChatMessage(guild.Tag, evt.DiscordDisplayName + " (Discord)", null, text);
            int sent = FanOutToIds(new HashSet<string>(guild.Members.Select(m => m.StablePlayerIdValue)),
                "GuildChatMessage", payload);
            if (Log != null) Log.LogInfo("[Guilds] Discord relay from " + evt.DiscordDisplayName + " [" + guild.Tag + "] to " + sent + " member(s).");
        }

        internal static string NeutralizePings(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            text = ReplaceInsensitive(text, "@everyone", "@\u200Beveryone");
            text = ReplaceInsensitive(text, "@here", "@\u200Bhere");
            return text;
        }

        private static string ReplaceInsensitive(string text, string token, string replacement)
        {
            int searchFrom = 0;
            while (true)
            {
                int idx = text.IndexOf(token, searchFrom, StringComparison.OrdinalIgnoreCase);
                if (idx < 0) return text;
                text = text.Substring(0, idx) + replacement + text.Substring(idx + token.Length);
                // The search resumes after the inserted replacement, so the scan moves forward and
                // continues with the text that followed the match.
                searchFrom = idx + replacement.Length;
            }
        }

        private static void OnForwardGlobalChat(MessageEnvelope envelope)
        {
            if (!IsServerAuthority()) return;
            StablePlayerId sender = envelope.SenderId;
            if (!sender.IsValid) return;
            // Only senders with a linked Discord account may forward. All later failures in this
            // method are dropped silently, with no reply.
            bool linked = false;
            try { IPlayerRecord rec = Norvetec.Core.NorvetecCore.Players.GetById(sender); linked = rec != null && !string.IsNullOrEmpty(rec.LinkedDiscordId); }
            catch (Exception) { }
            if (!linked) { ReplyResult(sender, "ForwardGlobalChatResult", false, "Link your Discord to relay global chat.", string.Empty); return; }

            long userId; string text;
            // The payload holds a long user id followed by the text. A malformed payload is
            // ignored.
            try { ZPackage pkg = new ZPackage(envelope.PayloadBytes ?? new byte[0]); userId = pkg.ReadLong(); text = pkg.ReadString(); }
            catch (Exception) { return; }
            text = (text ?? string.Empty).Trim().Replace("<", string.Empty).Replace(">", string.Empty);
            text = NeutralizePings(text);
            // Length is checked after trimming, stripping and neutralizing, and both empty and
            // oversized text are discarded without a reply.
            if (text.Length == 0 || text.Length > GuildsPlugin.MaxGuildChatLength.Value) return;
            DateTime now = DateTime.UtcNow;
            // A repeat of the same user id and text within 30 s is dropped. A line stamped at 0 s
            // blocks copies at 20 s, but a copy at 31 s passes and is stamped again. The stamp is
            // stored even if no speaker is matched below.
            string dedupKey = userId + "|" + text;
            DateTime seen;
            if (_forwardSeen.TryGetValue(dedupKey, out seen) && (now - seen).TotalSeconds < 30)
                return;
            _forwardSeen[dedupKey] = now;
            // Uses the MaxTagSyncEntries constant as its size threshold. Pruning removes stamps
            // older than an hour, with keys copied before removal.
            if (_forwardSeen.Count > MaxTagSyncEntries)
                foreach (string k in _forwardSeen.Where(kv => (now - kv.Value).TotalSeconds > 3600).Select(kv => kv.Key).ToList())
                    _forwardSeen.Remove(k);
            string playerName = null; string tag = string.Empty;
            try
            {
                List<ZNet.PlayerInfo> list = ZNet.instance.GetPlayerList();
                if (list != null)
                    foreach (ZNet.PlayerInfo pi in list)
                    {
                        ZDOID cid = pi.m_characterID;
                        // The named speaker must be the peer that sent the request: a line is relayed
                        // only under its sender's own identity.
                        if (cid.UserID == userId && StablePlayerId.FromPlatformUserId(pi.m_userInfo.m_id) == sender)
                        {
                            playerName = pi.m_name;
                            try
                            {
                                // The tag is taken from the sender's own guild and stays empty
                                // when they are in none.
                                Guild g = FindGuildContaining(StablePlayerId.FromPlatformUserId(pi.m_userInfo.m_id));
                                if (g != null && !string.IsNullOrEmpty(g.Tag)) tag = g.Tag;
                            }
                            catch (Exception) { }
                            break;
                        }
                    }
            }
            catch (Exception) { }
            // No matching peer means no name, so nothing is published. The event has an empty
            // guild id and the "global" channel.
            if (string.IsNullOrEmpty(playerName)) return;
            Norvetec.Core.NorvetecCore.Events.Publish(new GuildChatSentEvent(
                "Guilds", string.Empty, "global", tag, sender, playerName, text));
            if (Log != null) Log.LogInfo("[Guilds] Global forward from " + playerName + " (via " + sender.Value + ").");
        }

        /// <summary>
        /// Writes four strings in the order tag, sender, rank, text, turning nulls into empty
        /// strings. PrintChannelMessage reads them back in this same order, so both must change
        /// together.
        /// </summary>
        private static byte[] EncodeChatMessage(string tag, string senderName, string rankName, string text)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(tag ?? string.Empty);
            pkg.Write(senderName ?? string.Empty);
            pkg.Write(rankName ?? string.Empty);
            pkg.Write(text ?? string.Empty);
            return pkg.GetArray();
        }

        private static void OnRequestGuildWho(MessageEnvelope envelope)
        {
            if (!IsServerAuthority()) return;
            StablePlayerId actor = envelope.SenderId;
            Guild guild = actor.IsValid ? FindGuildContaining(actor) : null;
            // A sender who is not in a guild, or whose id is invalid, gets a reply with the false
            // flag and no list.
            if (guild == null) { PushNotice(actor, "RequestGuildWhoResult", EncodeWho(null)); return; }
            HashSet<string> online = OnlinePlayerIds();
            // Only online members are listed. A missing name or rank shows as "?". Entries are
            // sorted by name ignoring case and capped at 100, so the count sent is at most 100.
            List<KeyValuePair<string, string>> entries = guild.Members
                .Where(m => online.Contains(m.StablePlayerIdValue))
                .Select(m =>
                {
                    string name = string.IsNullOrEmpty(m.DisplayNameCache) ? "?" : m.DisplayNameCache;
                    GuildRank r = RankOf(guild, m);
                    return new KeyValuePair<string, string>(name, r != null ? r.Name : "?");
                })
                .OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
                .Take(100)
                .ToList();
            PushNotice(actor, "RequestGuildWhoResult", EncodeWho(entries));
        }

        /// <summary>
        /// Writes a presence flag and, when entries exist, the count followed by name and rank
        /// pairs. OnGuildWhoResult reads the same layout.
        /// </summary>
        private static byte[] EncodeWho(List<KeyValuePair<string, string>> entries)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(entries != null);
            if (entries == null) return pkg.GetArray();
            pkg.Write(entries.Count);
            foreach (KeyValuePair<string, string> kv in entries) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
            return pkg.GetArray();
        }

        private static void OnPlayerConnectedMotd(PlayerConnectedEvent evt)
        {
            if (evt == null || !evt.PlayerId.IsValid) return;
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            // Any pending disband notice is delivered before the player is queued for the message
            // of the day. Queueing is skipped when MotdBufferInstance is null.
            DeliverPendingDisbandNotice(evt.PlayerId);
            if (MotdBufferInstance != null) MotdBufferInstance.Enqueue(evt.PlayerId);
        }

        private static void OnChatResult(MessageEnvelope envelope)
        {
            // Runs only where chat is shown. A successful result is silent, and a failure without
            // text prints "Message failed."
            if (ZNet.instance != null && ZNet.instance.IsDedicated()) return;
            bool good; string message, code;
            if (!TryReadSimpleResult(envelope.PayloadBytes, out good, out message, out code)) return;
            if (!good) PrintError(string.IsNullOrEmpty(message) ? "Message failed." : message);
        }

        private static void OnChannelMessage(MessageEnvelope envelope)
        {
            if (ZNet.instance != null && ZNet.instance.IsDedicated()) return;
            // The channel label and color follow the message type. Any type other than officer or
            // alliance is shown as guild chat.
            bool isOfficer = string.Equals(envelope.MessageType, "OfficerChatMessage", StringComparison.Ordinal);
            bool isAlliance = string.Equals(envelope.MessageType, "AllianceChatMessage", StringComparison.Ordinal);
            PrintChannelMessage(envelope.PayloadBytes,
                isOfficer ? "Officer" : (isAlliance ? "Alliance" : "Guild"),
                isOfficer ? OfficerChatColorHex() :
                (isAlliance ? AllianceChatColorHex() : GuildChatColorHex()));
        }

        private static void PrintChannelMessage(byte[] payload, string channelLabel, string channelColor)
        {
            try
            {
                ZPackage pkg = new ZPackage(payload ?? new byte[0]);
                // Only the tag is sanitized here. The tag also selects its own color, and the rank
                // name selects the sender's name color.
                string tag = SanitizeTag(pkg.ReadString());
                string senderName = pkg.ReadString();
                string rank = pkg.ReadString();
                string text = pkg.ReadString();
                ChatPrinter.Print(new ChatMessage
                {
                    Channel = channelLabel,
                    ChannelColorHex = channelColor,
                    SenderTag = tag,
                    SenderTagColorHex = TagColorFor(tag),
                    SenderName = senderName,
                    NameColorHex = GuildInfoPanel.RankColorHex(rank, true),
                    Body = text,
                });
            }
            catch (Exception) { Print("A guild message arrived unreadable."); }
        }

        // Per-channel chat colors are server-configurable. Invalid
        // values fall back to the hardcoded defaults to keep the UI safe.
        private static string ChannelColorHex(ConfigEntry<string> entry, string fallback)
        {
            try
            {
                string v = entry != null ? (entry.Value ?? string.Empty).Trim() : string.Empty;
                // Only the exact form #RRGGBB passes, after trimming. " #7ac74f " is accepted,
                // while "7AC74F", "#FFF" and "#7AC74FFF" use the fallback.
                if (v.Length == 7 && v[0] == '#')
                {
                    bool ok = true;
                    for (int i = 1; i < 7; i++)
                    {
                        char c = v[i];
                        if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F')))
                        { ok = false; break; }
                    }
                    if (ok) return v;
                }
            }
            catch (Exception) { }
            return fallback;
        }

        private static string GuildChatColorHex()
        {
            // Each channel has its own configuration entry and default color.
            return ChannelColorHex(GuildsPlugin.GuildChatColor, "#7AC74F");
        }

        private static string OfficerChatColorHex()
        {
            return ChannelColorHex(GuildsPlugin.OfficerChatColor, "#E0A040");
        }

        private static string AllianceChatColorHex()
        {
            return ChannelColorHex(GuildsPlugin.AllianceChatColor, "#B388EB");
        }

        private static void OnGuildWhoResult(MessageEnvelope envelope)
        {
            if (ZNet.instance != null && ZNet.instance.IsDedicated()) return;
            try
            {
                ZPackage pkg = new ZPackage(envelope.PayloadBytes ?? new byte[0]);
                // The first bool matches EncodeWho's flag. False means the requester is in no
                // guild.
                if (!pkg.ReadBool()) { Print("You are not in a guild."); return; }
                int count = pkg.ReadInt();
                if (count <= 0) { Print("No guild members online right now."); return; }
                Print("=== Online (" + count + ") ===");
                // A payload that ends early throws after some lines have been printed, and the
                // error line follows them.
                for (int i = 0; i < count; i++)
                {
                    string name = pkg.ReadString();
                    string rank = pkg.ReadString();
                    Print(name + " - " + rank);
                }
            }
            catch (Exception) { Print("Guild roster reply was unreadable."); }
        }

        public static void HandleGuildChatCommand(string[] args)
        {
            // args[0] is the command word. The rest is joined with spaces, so ["/g","hello","all"]
            // sends "hello all". The server does the trimming and length checks.
            HandleChannelCommand(args, "GuildChat", "/g <text>");
        }
        public static void HandleOfficerChatCommand(string[] args)
        {
            HandleChannelCommand(args, "OfficerChat", "/o <text>");
        }
        private static void HandleChannelCommand(string[] args, string messageType, string usage)
        {
            if (args == null || args.Length < 2) { Print("Usage: " + usage); return; }
            string text = string.Join(" ", args.Skip(1));
            if (string.IsNullOrWhiteSpace(text)) { Print("Usage: " + usage); return; }
            // Input that is blank after joining is refused locally and nothing is sent.
            SendToServer(messageType, EncodeSingleString(text), null);
        }
        private static void HandleWho(string[] args)
        {
            // The payload is an empty string. The server handler ignores the payload and answers
            // for the sender's own guild.
            SendToServer("RequestGuildWho", EncodeSingleString(string.Empty), null);
        }

    }
}
