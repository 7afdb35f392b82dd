using BepInEx;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Norvetec.Core;
using Norvetec.Core.Identity;
using Norvetec.Core.Locations;
using Norvetec.Core.Networking;
using Norvetec.Guilds.Data;
using Norvetec.Guilds.UI;

namespace Norvetec.Guilds
{
    public static partial class GuildService
    {
        private static void OnRequestGuildInfo(MessageEnvelope envelope)
        {
            // Only the server answers, so the roster, online flags and viewer caps in the reply
            // all come from server-side state.
            if (!IsServerAuthority()) return;
            StablePlayerId sender = envelope.SenderId;
            // The payload is the query string; an empty one means "my own guild".
            string query;
            string readErr;
            // A payload that fails to decode gets a not-found reply, so the client always receives
            // an answer.
            if (!TryReadSingleString(envelope.PayloadBytes, out query, out readErr))
            {
                PushNotice(sender, "RequestGuildInfoResult", EncodeInfoNotFound("Malformed request."));
                return;
            }
            // A non-empty query matches either the guild name or the tag, ignoring case. If two
            // guilds match, the first one in AllGuilds order wins.
            Guild guild = !string.IsNullOrEmpty(query)
                ? AllGuilds().FirstOrDefault(g =>
                    string.Equals(g.Name, query, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(g.Tag, query, StringComparison.OrdinalIgnoreCase))
                : FindGuildContaining(sender);
            if (guild == null)
            {
                PushNotice(sender, "RequestGuildInfoResult", EncodeInfoNotFound(
                    string.IsNullOrEmpty(query) ? "You are not in a guild. Try /guild info <name>." : "No guild named '" + query + "'."));
                return;
            }
            // The hall text comes in three forms: "none" when no hall id is set, geometry text
            // when the record resolves, and a missing-record note when the id is set but the
            // record can't be found.
            string hallSummary = "none";
            // Concrete hall fields (sentinel 0f = none registered).
            float hallX = 0f, hallY = 0f, hallZ = 0f, hallRadius = 0f;
            if (!string.IsNullOrEmpty(guild.HallLocationId))
            {
                IRegisteredLocation hall = NorvetecCore.Locations.GetById(guild.HallLocationId);
                if (hall != null)
                {
                    hallSummary = "radius " + hall.Radius.ToString("0") + " at (" +
                                  hall.CenterPosition.x.ToString("0") + ", " + hall.CenterPosition.z.ToString("0") + ")";
                    hallX = hall.CenterPosition.x;
                    hallY = hall.CenterPosition.y;
                    hallZ = hall.CenterPosition.z;
                    hallRadius = hall.Radius;
                }
                else
                {
                    hallSummary = "registered, but its location record is missing";
                }
            }
            // Rank names are listed from the highest tier down, e.g. tiers 3, 2 and 1 give
            // "Founder, Officer, Member".
            string ranks = string.Join(", ", guild.Ranks.OrderByDescending(r => r.Tier).Select(r => r.Name));
            // Only the three newest announcements are sent, joined by " | ". The client splits
            // them on the same separator, so an announcement containing " | " shows up as several
            // lines.
            string announcements = string.Join(" | ", guild.Announcements.OrderByDescending(a => a.PostedAtUtc).Take(3).Select(a => a.Text));
            // Roster as (playerName, rankName) pairs so the client sorts and colors without
            // a second round trip: rank tier descending, alphabetical within a tier.
            List<KeyValuePair<string, string>> roster = guild.Members
                .Select(m =>
                {
                    // The "?" placeholder here must stay identical to the one in RosterOnlineFlags
                    // and RosterAwayTexts, because those helpers find members by this display
                    // name.
                    string name = string.IsNullOrEmpty(m.DisplayNameCache) ? "?" : m.DisplayNameCache;
                    GuildRank rank = RankOf(guild, m);
                    return new KeyValuePair<string, string>(name, rank != null ? rank.Name : "?");
                })
                .OrderByDescending(kv =>
                {
                    // The tier is looked up again by rank name, so a "?" rank (or a name shared by
                    // two ranks) sorts as the first match or as -1, which puts it at the bottom.
                    GuildRank rank = guild.Ranks.FirstOrDefault(r => r.Name == kv.Value);
                    return rank != null ? rank.Tier : -1;
                })
                .ThenBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
                .Take(100).ToList();
            // Online badges, evaluated server-side.
            List<bool> onlineFlags = RosterOnlineFlags(guild, roster);
            // The memberCount argument is the full member count, while the roster is capped at 100
            // rows. A guild of 130 therefore shows "Members: 130" above 100 rows.
            PushNotice(sender, "RequestGuildInfoResult", EncodeInfoFound(guild.Name, guild.Tag, guild.Charter ?? string.Empty,
                ResolveDisplayName(StablePlayerId.FromPersistedString(guild.FounderStablePlayerIdValue)),
                guild.Members.Count, ranks, hallSummary, announcements, roster,
                hallX, hallY, hallZ, hallRadius, onlineFlags,
                ViewerCaps(guild, sender), IsFounderOf(guild, sender), guild.Ranks,
                RosterAwayTexts(guild, roster), guild.TagColorHex));
        }

        #region Authored roster badges (server side)

        // Not-found reply: [bool false][string reason].
        private static byte[] EncodeInfoNotFound(string reason) { var pkg = new ZPackage(); pkg.Write(false); pkg.Write(reason ?? string.Empty); return pkg.GetArray(); }


        // Server side: is each roster entry online right now? Index-aligned with the roster.
        private static List<bool> RosterOnlineFlags(Guild guild, List<KeyValuePair<string, string>> roster)
        {
            // Members are matched to roster rows by cached display name rather than id, because
            // the roster carries only names. Duplicate names therefore all take the first member's
            // status.
            HashSet<string> online = OnlinePlayerIds();
            Dictionary<string, GuildMember> byName = new Dictionary<string, GuildMember>(StringComparer.OrdinalIgnoreCase);
            foreach (GuildMember member in guild.Members)
            {
                string name = string.IsNullOrEmpty(member.DisplayNameCache) ? "?" : member.DisplayNameCache;
                if (!byName.ContainsKey(name)) // first member wins on duplicate cached names
                    byName[name] = member;
            }
            List<bool> flags = new List<bool>(roster.Count);
            foreach (KeyValuePair<string, string> entry in roster)
            {
                GuildMember member;
                // A row with no matching member is sent as offline, which keeps this list exactly
                // roster.Count long.
                flags.Add(byName.TryGetValue(entry.Key, out member) && online.Contains(member.StablePlayerIdValue));
            }
            return flags;
        }

        #endregion

        #region Authored away texts + viewer capabilities (server side)

        // True when the actor holds the founder rank in the guild.
        internal static bool IsFounderOf(Guild guild, StablePlayerId actor)
        {
            // The check uses the rank id, not the rank name, so renaming the founder rank does not
            // change the result.
            GuildMember me = guild != null ? FindMember(guild, actor.Value) : null;
            return me != null && string.Equals(me.RankId, "founder", StringComparison.OrdinalIgnoreCase);
        }

        // One away text per visible roster row ("" when online), index-aligned with
        // the roster. Resolution order: live session ping -> IPlayerRecord.LastSeenUtc
        // (server clock) -> "". NEVER throws.
        internal static List<string> RosterAwayTexts(Guild guild, List<KeyValuePair<string, string>> roster)
        {
            List<string> texts = new List<string>(roster.Count);
            try
            {
                HashSet<string> online = OnlinePlayerIds();
                foreach (KeyValuePair<string, string> kv in roster)
                {
                    string away = string.Empty;
                    try
                    {
                        // The lookup applies the same name-with-"?" rule as the roster, so the
                        // first member with a given display name wins.
                        GuildMember member = guild.Members.FirstOrDefault(x =>
                            x != null && string.Equals(string.IsNullOrEmpty(x.DisplayNameCache)
                                ? "?" : x.DisplayNameCache, kv.Key, StringComparison.OrdinalIgnoreCase));
                        // Online members, and rows whose member can't be found, keep "" and show
                        // no away text.
                        if (member != null && !online.Contains(member.StablePlayerIdValue))
                        {
                            IPlayerRecord record = NorvetecCore.Players.GetById(
                                StablePlayerId.FromPersistedString(member.StablePlayerIdValue));
                            if (record != null)
                                away = RelativeAgo(record.LastSeenUtc);
                        }
                    }
                    catch (Exception) { away = string.Empty; }
                    // Every row adds exactly one entry, even after an inner failure, so the
                    // indexes stay aligned with the roster.
                    texts.Add(away);
                }
            }
            catch (Exception)
            {
                // After an outer failure the list is rebuilt as all "" rather than returned partly
                // filled, because the client applies it by index.
                texts.Clear();
                for (int i = 0; i < roster.Count; i++) texts.Add(string.Empty);
            }
            return texts;
        }

        // Server-clock short form of "logged out N ago"; "" when not plausibly away.
        internal static string RelativeAgo(DateTime utc)
        {
            try
            {
                TimeSpan span = DateTime.UtcNow - utc;
                // A timestamp in the future, or one under a minute old, returns "", so a fresh
                // logout shows nothing.
                if (span.TotalSeconds < 0 || span.TotalMinutes < 1) return string.Empty;
                // Values are truncated, not rounded. For example, 59m30s gives "59m", 90 minutes
                // gives "1h", 47h59m gives "47h" and 50 hours gives "2d".
                if (span.TotalHours < 1) return ((int)span.TotalMinutes) + "m";
                if (span.TotalHours < 48) return ((int)span.TotalHours) + "h";
                return ((int)span.TotalDays) + "d";
            }
            catch (Exception) { return string.Empty; }
        }

        // Cap-gating fields keyed off the EXISTING rank permissions; falls back to
        // {false,false} for a malformed/unknown rank.
        internal static KeyValuePair<bool, bool> ViewerCaps(Guild guild, StablePlayerId actor)
        {
            // In the result, Key means the viewer can promote or demote and Value means the viewer
            // can kick. The client reads them in that order.
            GuildMember me = FindMember(guild, actor.Value);
            GuildRank rank = me != null ? RankOf(guild, me) : null;
            if (rank == null) return new KeyValuePair<bool, bool>(false, false);
            return new KeyValuePair<bool, bool>(
                (rank.Permissions & GuildPermission.PromoteDemote) != 0,
                (rank.Permissions & GuildPermission.KickMembers) != 0);
        }

        // Binary result: [bool found][string location][string name][string tag][string charter][string founder][int memberCount][string ranks][string hallSummary]
        // [string announcements][int rosterCount]{[string name][string rank]}xN [float hallX][float hallY][float hallZ][float hallRadius]
        // then [int onlineCount]{[bool online]}xN
        // then [bool canPromote][bool canKick][bool founder]
        //      [int rankCount]{[string name][int tier][int perms]}xM
        // then [int awayCount]{[string awayText]}xA   (index-aligned with roster; "" = nothing to say)
        // then [string tagColorHex]
        private static byte[] EncodeInfoFound(string name, string tag, string charter, string founderName, int memberCount,
            string ranks, string hallSummary, string announcements, List<KeyValuePair<string, string>> roster,
            float centerX, float centerY, float centerZ, float radius, List<bool> rosterOnline,
            KeyValuePair<bool, bool> viewerCaps, bool isFounder, List<GuildRank> rankTable,
            List<string> awayTexts, string tagColorHex)
        {
            // The field order must match OnGuildInfoResult exactly. Each tail is read inside its
            // own try block on the client, so new fields can only be appended at the end.
            ZPackage pkg = new ZPackage();
            pkg.Write(true);
            // This slot is always empty for a found guild. In a not-found reply the same position
            // carries the reason text, which the client prints.
            pkg.Write(string.Empty); // location
            pkg.Write(name ?? string.Empty);
            pkg.Write(tag ?? string.Empty);
            pkg.Write(charter ?? string.Empty);
            pkg.Write(founderName ?? string.Empty);
            pkg.Write(memberCount);
            pkg.Write(ranks ?? string.Empty);
            pkg.Write(hallSummary ?? string.Empty);
            pkg.Write(announcements ?? string.Empty);
            // The count is written even when it is 0, because the reader always reads it before
            // the hall floats.
            pkg.Write(roster != null ? roster.Count : 0);
            if (roster != null)
                foreach (KeyValuePair<string, string> entry in roster)
                {
                    pkg.Write(entry.Key);
                    pkg.Write(entry.Value);
                }
            pkg.Write(centerX);
            pkg.Write(centerY);
            pkg.Write(centerZ);
            pkg.Write(radius);
            // The client treats the online flags as valid only when this count equals the roster
            // count.
            pkg.Write(rosterOnline != null ? rosterOnline.Count : 0);
            if (rosterOnline != null)
                foreach (bool online in rosterOnline)
                    pkg.Write(online);
            // Additive tail
            pkg.Write(viewerCaps.Key);
            pkg.Write(viewerCaps.Value);
            pkg.Write(isFounder);
            // The rank table is written for every viewer. The client keeps it only when the
            // founder flag before it is true.
            pkg.Write(rankTable != null ? rankTable.Count : 0);
            if (rankTable != null)
                foreach (GuildRank rank in rankTable)
                {
                    // A null rank is still written as ("", 0, 0), so the written count matches the
                    // number of rows.
                    pkg.Write(rank != null ? rank.Name ?? string.Empty : string.Empty);
                    pkg.Write(rank != null ? rank.Tier : 0);
                    pkg.Write(rank != null ? (int)rank.Permissions : 0);
                }
            // Additive tail: index-aligned with roster above. Older payloads just
            // lack these bytes; the client then leaves its rows unchanged.
            pkg.Write(awayTexts != null ? awayTexts.Count : 0);
            if (awayTexts != null)
                foreach (string away in awayTexts)
                    pkg.Write(away ?? string.Empty);
            // Additive tail: the guild's resolved tag color for the Info panel
            // header. Empty means "leave the header untinted".
            pkg.Write(tagColorHex ?? string.Empty);
            return pkg.GetArray();
        }

        // Client side: reads the EncodeInfoFound / EncodeInfoNotFound wire format.
        private static void OnGuildInfoResult(MessageEnvelope envelope)
        {
            // A dedicated server has no UI to show the panel on, so the reply is ignored there.
            if (ZNet.instance != null && ZNet.instance.IsDedicated()) return; // DEDICATED headless server: no panel.
            try
            {
                ZPackage pkg = new ZPackage(envelope.PayloadBytes ?? new byte[0]);
                bool found = pkg.ReadBool();
                string location = pkg.ReadString();
                // In a not-found reply the second field is the reason, so it is printed as-is.
                if (!found) { Print(location); return; }
                string infoName = pkg.ReadString();
                string infoTag = pkg.ReadString();
                string infoCharter = pkg.ReadString();
                string infoLeader = pkg.ReadString();
                int infoMembers = pkg.ReadInt();
                string infoRanks = pkg.ReadString();
                string infoHall = pkg.ReadString();
                string infoAnnouncements = pkg.ReadString();
                int rosterCount = pkg.ReadInt();
                List<KeyValuePair<string, string>> roster = new List<KeyValuePair<string, string>>();
                for (int i = 0; i < rosterCount; i++)
                {
                    string rosterName = pkg.ReadString();
                    string rosterRank = pkg.ReadString();
                    roster.Add(new KeyValuePair<string, string>(rosterName, rosterRank));
                }
                // Hall ring geometry (server-authored center+radius). If absent (older
                // payload), leave the ring hidden rather than guessing a spot.
                try
                {
                    // When the floats are missing, reading past the end throws, and the catch
                    // clears the ring instead of placing it.
                    float hallX = pkg.ReadSingle();
                    float hallY = pkg.ReadSingle();
                    float hallZ = pkg.ReadSingle();
                    float hallRadius = pkg.ReadSingle();
                    HallRing.SetGeo(hallX, hallY, hallZ, hallRadius);
                }
                catch (Exception) { HallRing.ClearGeo(); }
                // Additive tail: per-entry online flags. An older server's payload
                // ends here (-> null -> the plain roster fallback below), and we verify
                // the declared count before trusting the flags.
                List<GuildInfoPanel.RosterRow> rosterRows = null;
                bool viewerCanPromote = false;
                bool viewerCanKick = false;
                try
                {
                    int onlineCount = pkg.ReadInt();
                    // The count must equal the roster count and stay within MaxTagSyncEntries.
                    // Otherwise the flags are ignored and the plain text roster is used.
                    if (onlineCount == rosterCount && onlineCount >= 0 && onlineCount <= MaxTagSyncEntries)
                    {
                        rosterRows = new List<GuildInfoPanel.RosterRow>(rosterCount);
                        for (int i = 0; i < rosterCount; i++)
                        {
                            bool online = pkg.ReadBool(); // strict ReadBool: torn stream throws -> caught below
                            rosterRows.Add(new GuildInfoPanel.RosterRow(roster[i].Key, roster[i].Value, online));
                        }
                        // Additive tail (after the online flags): viewer caps. Only
                        // trusted inside the rosterRows path (the only consumer).
                        viewerCanPromote = pkg.ReadBool();
                        viewerCanKick = pkg.ReadBool();
                    }
                }
                catch (Exception) { rosterRows = null; }
                // Banner from the already-parsed fields.
                GuildInfoPanel.EnsureBuilt();
                string panelBanner = "Founder: " + infoLeader + "   Members: " + infoMembers;
                System.Text.StringBuilder panelBody = new System.Text.StringBuilder();
                panelBody.Append("Hall: ").Append(infoHall).Append('\n');
                if (!string.IsNullOrEmpty(infoCharter))
                    panelBody.Append("Charter: ").Append(infoCharter).Append('\n');
                // This inline roster appears only when the structured rows are null, so the roster
                // is never shown twice.
                if (rosterRows == null)
                {
                    // Old-server / malformed-count fallback (unchanged behavior).
                    panelBody.Append('\n').Append("<b>Roster</b>\n");
                    foreach (KeyValuePair<string, string> entry in roster)
                    {
                        // A null colour means the name is written without a colour tag.
                        string hex = GuildInfoPanel.RankColorHex(entry.Value);
                        panelBody.Append("  ");
                        if (hex != null) panelBody.Append("<color=").Append(hex).Append(">").Append(entry.Key).Append("</color>");
                        else panelBody.Append(entry.Key);
                        panelBody.Append("  -  ").Append(entry.Value).Append('\n');
                    }
                }
                if (!string.IsNullOrEmpty(infoAnnouncements))
                {
                    panelBody.Append('\n').Append("<b>Recent announcements</b>\n");
                    // The split must use the same " | " separator the server joins with.
                    string[] recentMessages = infoAnnouncements.Split(new[] { " | " }, StringSplitOptions.None);
                    foreach (string message in recentMessages)
                        panelBody.Append("  ").Append(message).Append('\n');
                }
                // Additive tail: structured RANKS section for the management panel's
                // Ranks view, shown only to the founder. Byte-compatible: an older
                // payload ends at the online flags and yields null -> the Ranks view
                // is cleared.
                List<GuildInfoPanel.RankRow> panelRanks = null;
                bool viewerIsFounder = false;
                try
                {
                    // The founder flag comes before the rank count. The server writes the rank rows
                    // for every viewer, so they are always read (the count limited to 0..64) to reach
                    // the tails after them; only the founder keeps them.
                    bool isFounder = pkg.ReadBool();
                    int panelRankCount = pkg.ReadInt();
                    if (panelRankCount >= 0 && panelRankCount <= 64)
                    {
                        panelRanks = new List<GuildInfoPanel.RankRow>(panelRankCount);
                        for (int i = 0; i < panelRankCount; i++)
                        {
                            string rankName = pkg.ReadString();
                            int rankTier = pkg.ReadInt();
                            int rankPerms = pkg.ReadInt();
                            panelRanks.Add(new GuildInfoPanel.RankRow(rankName, rankTier, rankPerms));
                        }
                        viewerIsFounder = isFounder;
                    }
                }
                catch (Exception) { panelRanks = null; viewerIsFounder = false; }
                // Additive tail: away texts, index-aligned with roster. Applied only
                // when the roster went through the verified path and the count matches;
                // otherwise the rows stay as they are (never fabricate away state).
                try
                {
                    int awayCount = pkg.ReadInt();
                    // Away texts are applied only when the rows came through the verified path and
                    // the count matches, since entries are matched to rows by index.
                    if (awayCount == rosterCount && rosterRows != null)
                    {
                        for (int i = 0; i < awayCount; i++)
                        {
                            string away = pkg.ReadString();
                            // An empty entry leaves its row unchanged.
                            if (!string.IsNullOrEmpty(away))
                                rosterRows[i] = new GuildInfoPanel.RosterRow(
                                    rosterRows[i].Name, rosterRows[i].Rank, rosterRows[i].Online, away);
                        }
                    }
                }
                catch (Exception) { /* torn/absent away fields: leave rows as-is */ }
                // Additive tail: the guild's resolved tag color, applied ONCE
                // to the Info panel header. An absent/empty read leaves the header
                // untinted.
                string infoTagColorHex = null;
                try
                {
                    string sentColorHex = pkg.ReadString();
                    // An empty colour is treated the same as an absent one: the header stays
                    // untinted.
                    if (!string.IsNullOrEmpty(sentColorHex)) infoTagColorHex = sentColorHex;
                }
                catch (Exception) { infoTagColorHex = null; }
                string infoTagColor = null;
                // The colour is passed through GuardedHex before it goes into a <color> tag. A
                // null result leaves the tag text plain.
                try { infoTagColor = Core.Chat.ChatPipeline.GuardedHex(infoTagColorHex); }
                catch (Exception) { infoTagColor = null; }
                GuildInfoPanel.ShowStructured(
                    infoTagColor != null
                        ? infoName + " [<color=" + infoTagColor + ">" + infoTag + "</color>]"
                        : infoName + " [" + infoTag + "]",
                    panelBanner, panelBody.ToString());
                // The management strip is shown only for server-verified rows. Otherwise it is
                // cleared, so an older panel state does not linger.
                if (rosterRows != null)
                {
                    // Cap UI flows ONLY from this server-authored answer.
                    GuildInfoPanel.ShowRoster(rosterRows, viewerCanPromote, viewerCanKick);
                }
                else GuildInfoPanel.ClearRoster();
                // The Ranks view is shown only when the founder's rank rows parsed completely.
                // Otherwise it is cleared.
                if (viewerIsFounder && panelRanks != null)
                {
                    GuildInfoPanel.ShowRanks(panelRanks);
                }
                else GuildInfoPanel.ClearRanks();
                Print("=== " + infoName + " [" + infoTag + "] ===  (panel opened)");
            }
            catch (Exception)
            {
                // Any failure outside the guarded tails drops the whole reply, with this one
                // message.
                Print("Guild info reply was unreadable.");
            }
        }

        // `/guild info [name|tag]` -- the server resolves the query (an empty one
        // falls back to the player's own guild).
        private static void HandleInfo(string[] args)
        {
            // Every argument from index 2 on is joined with spaces, so multi-word guild names
            // work. The query is stored so that panel actions can refresh the same view.
            _lastInfoQuery = args.Length >= 3 ? string.Join(" ", args.Skip(2).ToArray()) : string.Empty;
            SendToServer("RequestGuildInfo", EncodeSingleString(_lastInfoQuery), null);
        }

        // Called by the panel's management strip. `action` is "promote" | "demote" |
        // "kick" (the panel matches the actual cap buttons 1:1; nothing else is sent).
        internal static void PanelRosterAction(string action, string memberName)
        {
            if (string.IsNullOrEmpty(memberName)) return;
            string messageName = null;
            // Only these three action strings map to messages. Anything else returns without
            // sending.
            if (action == "promote") messageName = "PromoteMember";
            else if (action == "demote") messageName = "DemoteMember";
            else if (action == "kick") messageName = "KickMember";
            if (messageName == null) return;
            // The refresh reuses the stored query, so the panel re-shows the same guild it was
            // opened for.
            SendToServer(messageName, EncodeSingleString(memberName), null);
            // Refresh the panel from the server's own answer to the last query; never predicts.
            SendToServer("RequestGuildInfo", EncodeSingleString(_lastInfoQuery ?? string.Empty), null);
        }

        // Client -> server; empty or integer page.
        private static void OnRequestGuildList(MessageEnvelope envelope)
        {
            if (!IsServerAuthority()) return;
            StablePlayerId sender = envelope.SenderId;
            // Payload is the page number; empty or malformed falls back to page 1.
            int page = 1;
            string raw; string readErr;
            if (TryReadSingleString(envelope.PayloadBytes, out raw, out readErr) && !string.IsNullOrWhiteSpace(raw))
            {
                int parsed;
                // A value outside 1..1000, or one that doesn't parse, falls back to page 1.
                if (int.TryParse(raw.Trim(), out parsed) && parsed >= 1 && parsed <= 1000) page = parsed;
            }
            List<Guild> all = AllGuilds().OrderBy(g => g.Name, StringComparer.OrdinalIgnoreCase).ToList();
            // This is a ceiling division with a minimum of one page. For example, 23 guilds give
            // (23+9)/10 = 3 pages, and 0 guilds give 1.
            int totalPages = Math.Max(1, (all.Count + 10 - 1) / 10);
            // A page past the end is clamped to the last page. With 23 guilds, page 7 becomes page
            // 3, which shows 3 guilds.
            if (page > totalPages) page = totalPages;
            // Guilds are sorted by name ignoring case before slicing, so the pages stay stable
            // between requests.
            List<Guild> slice = all.Skip((page - 1) * 10).Take(10).ToList();
            ZPackage pkg = new ZPackage();
            pkg.Write(slice.Count);
            foreach (Guild guild in slice)
            {
                pkg.Write(guild.Name ?? string.Empty);
                pkg.Write(guild.Tag ?? string.Empty);
                pkg.Write(guild.Members.Count);
            }
            // Additive page trailer.
            pkg.Write(page);
            pkg.Write(totalPages);
            PushNotice(sender, "RequestGuildListResult", pkg.GetArray());
        }

        // Client-side reply handler.
        private static void OnGuildListResult(MessageEnvelope envelope)
        {
            if (ZNet.instance != null && ZNet.instance.IsDedicated()) return; // DEDICATED headless server: no panel.
            try
            {
                ZPackage pkg = new ZPackage(envelope.PayloadBytes ?? new byte[0]);
                int count = pkg.ReadInt();
                // With no guilds, the server sends a count of 0 and the trailer is never read.
                if (count == 0)
                {
                    Print("No guilds exist yet.");
                    return;
                }
                List<string> lines = new List<string>();
                for (int i = 0; i < count; i++)
                {
                    string infoName = pkg.ReadString();
                    string infoTag = pkg.ReadString();
                    int infoMembers = pkg.ReadInt();
                    lines.Add(infoName + " [" + infoTag + "] - " + infoMembers + " member(s)");
                }
                // The trailer is read after all entries. When it is missing, the catch falls back
                // to the unpaged header.
                try // additive page trailer; older servers send none
                {
                    int page = pkg.ReadInt();
                    int totalPages = pkg.ReadInt();
                    Print("=== Guilds (page " + page + "/" + totalPages + ") ===");
                    foreach (string line in lines) Print(line);
                    // The next-page hint is printed only when more pages exist.
                    if (page < totalPages)
                        Print("/guild list " + (page + 1) + " for the next page.");
                }
                catch (Exception)
                {
                    // Page-read failure -> legacy unpaged banner with what we have.
                    Print("=== Guilds (" + count + ") ===");
                    foreach (string line in lines) Print(line);
                }
            }
            catch (Exception)
            {
                Print("Guild list reply was unreadable.");
            }
        }

        // `/guild list [page]` — the client never sends a name, just the page number.
        private static void HandleList(string[] args)
        {
            string pageArg = args.Length >= 3 ? args[2] : string.Empty;
            if (!string.IsNullOrEmpty(pageArg))
            {
                int parsed;
                // The client rejects only values that don't parse or are below 1. The server still
                // clamps to 1000 and to the last page.
                if (!int.TryParse(pageArg.Trim(), out parsed) || parsed < 1)
                {
                    Print("Usage: /guild list [page]");
                    return;
                }
            }
            // An empty argument is sent as-is, and the server treats it as page 1.
            SendToServer("RequestGuildList", EncodeSingleString(pageArg ?? string.Empty), null);
        }
        #endregion

        #region Rank management

        /// <summary>
        /// Each request handler is paired with its result handler, and the names must match the
        /// message names the server replies with.
        /// </summary>
        internal static void RegisterRankHandlers()
        {
            NorvetecCore.Messages.RegisterHandler("Guilds", "RankList", OnRankList);
            NorvetecCore.Messages.RegisterHandler("Guilds", "RankListResult", OnRankListResult);
            NorvetecCore.Messages.RegisterHandler("Guilds", "RankCreate", OnRankCreate);
            NorvetecCore.Messages.RegisterHandler("Guilds", "RankCreateResult", r => HandleSimpleResultReply(r, "Rank created."));
            NorvetecCore.Messages.RegisterHandler("Guilds", "RankDelete", OnRankDelete);
            NorvetecCore.Messages.RegisterHandler("Guilds", "RankDeleteResult", r => HandleSimpleResultReply(r, "Rank deleted."));
            NorvetecCore.Messages.RegisterHandler("Guilds", "RankSetPerm", OnRankSetPerm);
            NorvetecCore.Messages.RegisterHandler("Guilds", "RankSetPermResult", r => HandleSimpleResultReply(r, "Permission updated."));
            NorvetecCore.Messages.RegisterHandler("Guilds", "RankRename", OnRankRename);
            NorvetecCore.Messages.RegisterHandler("Guilds", "RankRenameResult", r => HandleSimpleResultReply(r, "Rank renamed."));
        }

        // "none" when empty, else names joined with "+" (the `/guild rank setperm` vocabulary).
        internal static string DescribePermissions(GuildPermission perms)
        {
            // A combination that matches no entry in PermissionNames also falls through to "none".
            if (perms == GuildPermission.None) return "none";
            List<string> names = new List<string>();
            foreach (KeyValuePair<string, GuildPermission> entry in PermissionNames)
                if ((perms & entry.Value) != 0) names.Add(entry.Key);
            return names.Count > 0 ? string.Join("+", names) : "none";
        }

        // Case-insensitive name -> flag; false with perm = None for an unknown name.
        internal static bool TryParsePermission(string name, out GuildPermission perm)
        {
            perm = GuildPermission.None;
            if (string.IsNullOrEmpty(name)) return false;
            // Surrounding whitespace is trimmed before matching, and the first matching entry
            // wins.
            foreach (KeyValuePair<string, GuildPermission> entry in PermissionNames)
                if (string.Equals(entry.Key, name.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    perm = entry.Value;
                    return true;
                }
            return false;
        }

        // Case-insensitive rank name -> rank; null when the guild has no such rank.
        private static GuildRank FindRankByName(Guild guild, string name)
        {
            if (guild == null || string.IsNullOrEmpty(name)) return null;
            return guild.Ranks.FirstOrDefault(r => r != null &&
                string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        // The three built-in ranks: rename-only, never deletable.
        internal static bool IsProtectedRankId(string rankId)
        {
            // These compare against rank ids, not display names, so a renamed built-in rank stays
            // protected.
            return string.Equals(rankId, "founder", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(rankId, "officer", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(rankId, "member", StringComparison.OrdinalIgnoreCase);
        }

        // Same reserved-character rule as chat tags: the name renders bare in chat + the panel.
        internal static bool ValidateRankName(string name, out string reason)
        {
            if (string.IsNullOrWhiteSpace(name)) { reason = "Rank name cannot be empty."; return false; }
            // The length is checked on the untrimmed name, so leading and trailing spaces count
            // toward MaxNameLength.
            if (name.Length > MaxNameLength) { reason = "Rank name is too long (max " + MaxNameLength + ")."; return false; }
            // These characters are rejected because they would start chat tag or rich-text markup
            // when the name is rendered bare.
            if (name.IndexOfAny(new[] { '[', ']', '<', '>' }) >= 0) { reason = "Rank name cannot contain [ ] < or > (it renders in chat and the panel)."; return false; }
            reason = null;
            return true;
        }

        // Founder-only edit gate; collapses a missing membership and a wrong role into
        // one message (never leaks ranks to non-founders).
        private static bool TryAuthorizeFounder(Guild guild, StablePlayerId actor, out string reason)
        {
            reason = null;
            GuildMember me = FindMember(guild, actor.Value);
            // Checking the rank id means a founder rank with a new name still passes this check.
            if (me == null || !string.Equals(me.RankId, "founder", StringComparison.OrdinalIgnoreCase))
            {
                reason = "Only the founder can edit ranks.";
                return false;
            }
            return true;
        }

        // [int count]{[string value]}xN; null values are written as "".
        internal static byte[] EncodeStringList(params string[] values)
        {
            ZPackage pkg = new ZPackage();
            // A null array is written as a count of 0, which decodes as an empty list.
            pkg.Write(values != null ? values.Length : 0);
            if (values != null)
                foreach (string value in values)
                    pkg.Write(value ?? string.Empty);
            return pkg.GetArray();
        }

        #endregion
    }
}
