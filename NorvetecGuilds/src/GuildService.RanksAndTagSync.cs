/*
 * Server-side handlers for guild rank management (list, create, delete, permission toggle,
 * rename), the client console and panel senders that trigger them, and the guild tag sync
 * protocol. A client request becomes a named message that the server handles after checking
 * authority, actor, guild and founder status. The server then mutates the guild, appends history,
 * saves, and replies with a result message. Tag sync packs three sections into one ZPackage: a
 * user-id-to-tag map, a tag-color table, and a hall guard table. Clients decode these into
 * TagCache, TagColorCache and HallGuardCache, which TagColorFor and HallGuardAllows later read
 * without touching the network.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Norvetec.Core;
using Norvetec.Core.Events;
using Norvetec.Core.Identity;
using Norvetec.Core.Locations;
using Norvetec.Core.Networking;
using Norvetec.Guilds.Data;
using UnityEngine;

namespace Norvetec.Guilds
{
    public static partial class GuildService
    {
        /// <summary>
        /// Reads a counted string list payload. False (with a warning) when the count is
        /// out of range or the payload is malformed.
        /// </summary>
        internal static bool TryReadStringList(byte[] bytes, out List<string> values)
        {
            // Cleared first so every failing path, including the catch, leaves the caller with
            // null rather than a partial list.
            values = null;
            try
            {
                // A null payload becomes an empty buffer, so the first ReadInt throws and is
                // logged by the catch instead of being a null dereference here.
                var package = new ZPackage(bytes ?? new byte[0]);
                var count = package.ReadInt();
                // A negative count or one above MaxNameLength returns false without logging; only
                // a thrown read error reaches the warning below.
                if (count < 0 || count > MaxNameLength) return false;
                values = new List<string>(count);
                // Strings are read in order after the count; a payload shorter than the count
                // throws inside the loop and the method returns false.
                for (int i = 0; i < count; i++) values.Add(package.ReadString());
                return true;
            }
            catch (Exception e)
            {
                Log?.LogWarning("[Guilds] String-list payload parse failed: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Panel helper: sends the permission change, then immediately asks for guild info again
        /// using the last info query so the panel can redraw with the new state.
        /// </summary>
        internal static void PanelRankPerm(string rankName, string permName, bool enable)
        {
            if (string.IsNullOrEmpty(rankName) || string.IsNullOrEmpty(permName)) return;
            // The on/off word matches what OnRankSetPerm accepts; it also accepts true/false and
            // 1/0.
            SendToServer("RankSetPerm", EncodeStringList(new[] { rankName, permName, enable ? "on" : "off" }));
            // A null _lastInfoQuery is sent as an empty string so the encoder always gets a value.
            SendToServer("RequestGuildInfo", EncodeSingleString(_lastInfoQuery ?? string.Empty));
        }

        /// <summary>
        /// The tier goes over the wire as text; the server parses it and rejects anything outside
        /// 1-99.
        /// </summary>
        internal static void PanelRankCreate(string name, int tier)
        {
            if (string.IsNullOrEmpty(name)) return;
            SendToServer("RankCreate", EncodeStringList(new[] { name, tier.ToString() }));
            SendToServer("RequestGuildInfo", EncodeSingleString(_lastInfoQuery ?? string.Empty));
        }

        /// <summary>
        /// Empty names are filtered here; the server still trims and validates newName itself.
        /// </summary>
        internal static void PanelRankRename(string oldName, string newName)
        {
            if (string.IsNullOrEmpty(oldName) || string.IsNullOrEmpty(newName)) return;
            SendToServer("RankRename", EncodeStringList(new[] { oldName, newName }));
            SendToServer("RequestGuildInfo", EncodeSingleString(_lastInfoQuery ?? string.Empty));
        }

        /// <summary>
        /// Deletion of a protected rank or of a rank someone still holds is refused server-side,
        /// not here.
        /// </summary>
        internal static void PanelRankDelete(string name)
        {
            if (string.IsNullOrEmpty(name)) return;
            SendToServer("RankDelete", EncodeSingleString(name));
            SendToServer("RequestGuildInfo", EncodeSingleString(_lastInfoQuery ?? string.Empty));
        }

        // === RANKS: LIST / CREATE / DELETE / PERM / RENAME (changes founder only) ===
        // The founder rank must always keep disband.

        private static void OnRankList(MessageEnvelope envelope)
        {
            // Every rank handler starts with this check, so on a client the message is ignored.
            if (!IsServerAuthority()) return;
            StablePlayerId requester;
            Guild faction;
            string error;
            // On failure the requester id is not trusted, so the error goes back to the raw
            // envelope sender.
            if (!TryGetActorAndGuild(envelope, out requester, out faction, out error))
            {
                // Error replies carry a "!ERROR!" marker as the first list item followed by the
                // message; OnRankListResult keys on that marker.
                PushNotice(envelope.SenderId, "RankListResult", EncodeStringList(new[] { "!ERROR!", error }));
                return;
            }
            // Highest tier first, e.g. founder (100), then officer (50), then custom tiers, then
            // member (0). Each line shows name, tier and the permission summary.
            var lines = faction.Ranks.OrderByDescending(r => r.Tier)
                .Select(r => r.Name + "  (tier " + r.Tier + ")  " + DescribePermissions(r.Permissions)).ToList();
            // A leading "OK" distinguishes a success list from the "!ERROR!" form; the client
            // skips index 0 when printing.
            lines.Insert(0, "OK");
            PushNotice(requester, "RankListResult", EncodeStringList(lines.ToArray()));
        }

        private static void OnRankListResult(MessageEnvelope envelope)
        {
            // Only a dedicated server returns early; a listen host also prints the reply.
            if (ZNet.instance != null && ZNet.instance.IsDedicated()) return;
            try
            {
                List<string> result;
                // An empty list, or one that fails to parse, prints nothing.
                if (!TryReadStringList(envelope.PayloadBytes, out result) || result.Count == 0) return;
                // Falls back to a generic message when the error reply has no second item.
                if (result[0] == "!ERROR!") { Print(result.Count > 1 ? result[1] : "Rank list failed."); return; }
                Print("=== Ranks ===");
                for (int i = 1; i < result.Count; i++) Print(result[i]);
                // This list of permission words is the set TryParsePermission is expected to
                // accept, and matches the hint in OnRankSetPerm.
                Print("Permissions: invite kick promote charter announce hall disband chat chests");
            }
            catch (Exception) { Print("Rank list reply was unreadable."); }
        }

        /// <summary>
        /// Only the founder can create ranks. Checks run in order: actor and guild, founder,
        /// payload shape, name, tier range, then tier uniqueness. The first failure replies and
        /// stops.
        /// </summary>
        private static void OnRankCreate(MessageEnvelope envelope)
        {
            if (!IsServerAuthority()) return;
            StablePlayerId requester;
            Guild faction;
            string error;
            if (!TryGetActorAndGuild(envelope, out requester, out faction, out error))
            { ReplyResult(envelope.SenderId, "RankCreateResult", false, error, string.Empty); return; }
            if (!TryAuthorizeFounder(faction, requester, out error))
            { ReplyResult(requester, "RankCreateResult", false, error, string.Empty); return; }

            List<string> args;
            // The payload must hold exactly two strings, name and tier; any other count is treated
            // as malformed.
            if (!TryReadStringList(envelope.PayloadBytes, out args) || args.Count != 2)
            { ReplyResult(requester, "RankCreateResult", false, "Malformed request.", string.Empty); return; }
            var name = (args[0] ?? string.Empty).Trim();
            // Rejects both invalid names and duplicates; when validation passed but the name
            // exists, error is null and the "already exists" text is used instead.
            if (!ValidateRankName(name, out error) || FindRankByName(faction, name) != null)
            { ReplyResult(requester, "RankCreateResult", false, error ?? ("A rank named '" + name + "' already exists."), string.Empty); return; }
            int tier;
            // Tiers 0, 50 and 100 belong to the built-in ranks, so custom ranks live in 1-99, e.g.
            // "25" parses to 25 and is accepted, "abc" or "100" are rejected.
            if (!int.TryParse(args[1], out tier) || tier < 1 || tier > 99)
            { ReplyResult(requester, "RankCreateResult", false, "Tier must be a number 1-99 (member=0, officer=50, founder=100).", string.Empty); return; }
            // Two ranks may not share a tier, so ordering by tier stays unambiguous; null entries
            // in Ranks are skipped.
            if (faction.Ranks.Any(r => r != null && r.Tier == tier))
            { ReplyResult(requester, "RankCreateResult", false, "Tier " + tier + " is taken.", string.Empty); return; }

            // Id is "custom-" plus the first 8 of the 32 hex digits of a new GUID in "N" format,
            // e.g. "custom-3f2a9c1b".
            var rankId = "custom-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // New ranks start with no permissions; the founder grants them afterwards with the
            // perm command.
            faction.Ranks.Add(new GuildRank { RankId = rankId, Name = name, Permissions = GuildPermission.None, Tier = tier });
            AppendHistory(faction, "RankCreated", requester, null, requester.Value + " created rank '" + name + "' (tier " + tier + ").");
            // History is appended before the save so both are persisted together.
            if (!TrySaveGuild(faction)) { ReplyResult(requester, "RankCreateResult", false, "Server failed to save the guild. Try again.", string.Empty); return; }
            ReplyResult(requester, "RankCreateResult", true, null, name);
        }

        /// <summary>
        /// Founder-only deletion; refuses unknown names, the three built-in ranks, and any rank
        /// still held by a member.
        /// </summary>
        private static void OnRankDelete(MessageEnvelope envelope)
        {
            if (!IsServerAuthority()) return;
            StablePlayerId requester;
            Guild faction;
            string error;
            if (!TryGetActorAndGuild(envelope, out requester, out faction, out error))
            { ReplyResult(envelope.SenderId, "RankDeleteResult", false, error, string.Empty); return; }
            if (!TryAuthorizeFounder(faction, requester, out error))
            { ReplyResult(requester, "RankDeleteResult", false, error, string.Empty); return; }
            string nameArg;
            if (!TryReadSingleString(envelope.PayloadBytes, out nameArg, out error))
            { ReplyResult(requester, "RankDeleteResult", false, error, string.Empty); return; }
            // The lookup uses the trimmed name, while the "no rank" message echoes the argument as
            // sent.
            var name = (nameArg ?? string.Empty).Trim();
            var rank = FindRankByName(faction, name);
            if (rank == null) { ReplyResult(requester, "RankDeleteResult", false, "No rank named '" + nameArg + "'.", string.Empty); return; }
            // Protection is by RankId, not name, so renaming a built-in rank does not make it
            // deletable.
            if (IsProtectedRankId(rank.RankId))
            { ReplyResult(requester, "RankDeleteResult", false, "The founder/officer/member ranks cannot be deleted.", string.Empty); return; }
            // Counts members whose RankId points at this rank; deleting it otherwise would leave
            // them with a dangling rank id.
            var held = faction.Members.Count(m => m.RankId == rank.RankId);
            if (held > 0)
            { ReplyResult(requester, "RankDeleteResult", false, held + " member(s) still hold '" + rank.Name + "'. Demote them first.", string.Empty); return; }

            faction.Ranks.Remove(rank);
            AppendHistory(faction, "RankDeleted", requester, null, requester.Value + " deleted rank '" + rank.Name + "'.");
            if (!TrySaveGuild(faction)) { ReplyResult(requester, "RankDeleteResult", false, "Server failed to save the guild. Try again.", string.Empty); return; }
            ReplyResult(requester, "RankDeleteResult", true, null, rank.Name);
        }

        /// <summary>
        /// Founder-only permission toggle taking rank name, permission word and state. Afterwards
        /// it re-broadcasts tag sync because the hall guard table is derived from rank permissions.
        /// </summary>
        private static void OnRankSetPerm(MessageEnvelope envelope)
        {
            if (!IsServerAuthority()) return;
            StablePlayerId requester;
            Guild faction;
            string error;
            if (!TryGetActorAndGuild(envelope, out requester, out faction, out error))
            { ReplyResult(envelope.SenderId, "RankSetPermResult", false, error, string.Empty); return; }
            if (!TryAuthorizeFounder(faction, requester, out error))
            { ReplyResult(requester, "RankSetPermResult", false, error, string.Empty); return; }

            List<string> args;
            // The payload must hold exactly three strings: rank, permission, state.
            if (!TryReadStringList(envelope.PayloadBytes, out args) || args.Count != 3)
            { ReplyResult(requester, "RankSetPermResult", false, "Malformed request.", string.Empty); return; }
            var rank = FindRankByName(faction, (args[0] ?? string.Empty).Trim());
            if (rank == null) { ReplyResult(requester, "RankSetPermResult", false, "No rank named '" + args[0] + "'.", string.Empty); return; }
            GuildPermission perm;
            if (!TryParsePermission(args[1], out perm))
            { ReplyResult(requester, "RankSetPermResult", false, "Unknown permission '" + args[1] + "'. Use: invite kick promote charter announce hall disband chat chests.", string.Empty); return; }
            bool enable;
            var state = (args[2] ?? string.Empty).Trim().ToLowerInvariant();
            // State is case-insensitive and trimmed, so " ON " and "True" both enable; anything
            // else is rejected.
            if (state == "on" || state == "true" || state == "1") enable = true;
            else if (state == "off" || state == "false" || state == "0") enable = false;
            else { ReplyResult(requester, "RankSetPermResult", false, "Use on or off.", string.Empty); return; }
            // Only disabling Disband on the rank whose id is "founder" is blocked; enabling it, or
            // changing other founder permissions, is allowed.
            if (!enable && perm == GuildPermission.Disband && string.Equals(rank.RankId, "founder", StringComparison.OrdinalIgnoreCase))
            { ReplyResult(requester, "RankSetPermResult", false, "The founder rank must keep disband, or no one could ever disband.", string.Empty); return; }

            // Sets or clears one flag bit, e.g. enabling Chat on a rank with Invite gives
            // Invite|Chat; disabling masks with the complement so the other bits stay.
            if (enable) rank.Permissions |= perm;
            else rank.Permissions = rank.Permissions & ~perm;
            // The history text lowercases the permission word as the user typed it, not a
            // canonical name.
            AppendHistory(faction, "RankChanged", requester, null, requester.Value + " set " + args[1].ToLowerInvariant() + " " + (enable ? "on" : "off") + " for rank '" + rank.Name + "'.");
            if (!TrySaveGuild(faction)) { ReplyResult(requester, "RankSetPermResult", false, "Server failed to save the guild. Try again.", string.Empty); return; }
            // Runs only after a successful save, so clients never receive guard rosters for an
            // unsaved state.
            BroadcastTagSync(); // hall guard rosters follow rank permissions
            ReplyResult(requester, "RankSetPermResult", true, null, rank.Name + ": " + DescribePermissions(rank.Permissions));
        }

        /// <summary>
        /// Founder-only rename. Only Name changes; RankId stays fixed, so members keep their rank
        /// and built-in protection still applies.
        /// </summary>
        private static void OnRankRename(MessageEnvelope envelope)
        {
            if (!IsServerAuthority()) return;
            StablePlayerId requester;
            Guild faction;
            string error;
            if (!TryGetActorAndGuild(envelope, out requester, out faction, out error))
            { ReplyResult(envelope.SenderId, "RankRenameResult", false, error, string.Empty); return; }
            if (!TryAuthorizeFounder(faction, requester, out error))
            { ReplyResult(requester, "RankRenameResult", false, error, string.Empty); return; }

            List<string> args;
            if (!TryReadStringList(envelope.PayloadBytes, out args) || args.Count != 2)
            { ReplyResult(requester, "RankRenameResult", false, "Malformed request.", string.Empty); return; }
            var rank = FindRankByName(faction, (args[0] ?? string.Empty).Trim());
            if (rank == null) { ReplyResult(requester, "RankRenameResult", false, "No rank named '" + args[0] + "'.", string.Empty); return; }
            var newName = (args[1] ?? string.Empty).Trim();
            // The same duplicate rule as creation applies, so renaming to the current name is
            // refused as already existing.
            if (!ValidateRankName(newName, out error) || FindRankByName(faction, newName) != null)
            { ReplyResult(requester, "RankRenameResult", false, error ?? ("A rank named '" + newName + "' already exists."), string.Empty); return; }

            var oldName = rank.Name;
            rank.Name = newName;
            AppendHistory(faction, "RankChanged", requester, null, requester.Value + " renamed rank '" + oldName + "' to '" + newName + "'.");
            if (!TrySaveGuild(faction)) { ReplyResult(requester, "RankRenameResult", false, "Server failed to save the guild. Try again.", string.Empty); return; }
            ReplyResult(requester, "RankRenameResult", true, null, newName);
        }

        /// <summary>
        /// Console handler: args[2] is the subcommand and args[3] onward are its operands. Missing
        /// operands print usage and send nothing; all validation beyond counting happens
        /// server-side.
        /// </summary>
        private static void HandleRank(string[] args)
        {
            if (args.Length < 3) { Print("Usage: /guild rank list"); Print("  /guild rank create <name> <tier 1-99>  |  delete <name>"); Print("  /guild rank perm <rank> <perm> <on|off>  |  rename <old> <new>"); return; }
            var sub = args[2].ToLowerInvariant();
            switch (sub)
            {
                // The list request carries an empty string; the server handler does not read the
                // payload.
                case "list": SendToServer("RankList", EncodeSingleString(string.Empty)); break;
                // The tier is forwarded as typed; the server parses it.
                case "create": if (args.Length < 5) { Print("Usage: /guild rank create <name> <tier 1-99>"); break; } SendToServer("RankCreate", EncodeStringList(new[] { args[3], args[4] })); break;
                case "delete": if (args.Length < 4) { Print("Usage: /guild rank delete <name>"); break; } SendToServer("RankDelete", EncodeSingleString(args[3])); break;
                case "perm": if (args.Length < 6) { Print("Usage: /guild rank perm <rank> <perm> <on|off>"); break; } SendToServer("RankSetPerm", EncodeStringList(new[] { args[3], args[4], args[5] })); break;
                case "rename": if (args.Length < 5) { Print("Usage: /guild rank rename <old> <new>"); break; } SendToServer("RankRename", EncodeStringList(new[] { args[3], args[4] })); break;
                default: Print("Unknown /guild rank subcommand '" + sub + "'."); break;
            }
        }

        // === "[TAG] Name" OVERHEAD TAGS (client-side, server-synthesized) ==

        /// <summary>
        /// The guild's current tag color (a TMP-rich-text hex like "#ff9900") from the
        /// synced color table. Null = untagged or unknown; the caller falls back to the
        /// default tag color. Never throws.
        /// </summary>
        internal static string TagColorFor(string tag)
        {
            // An empty tag has no color entry, so null tells the caller to use the default.
            if (string.IsNullOrEmpty(tag)) return null;
            // An empty cached value is treated like a miss, so the caller falls back to the
            // default color.
            try { string cached; if (TagColorCache.TryGetValue(tag, out cached) && !string.IsNullOrEmpty(cached)) return cached; }
            catch (Exception) { }
            return null;
        }

        // === TAG SYNC (server -> clients) ====================================
        // Pushed on connect, on client request, and on every membership or rank
        // change; clients overwrite their caches with each snapshot.

        internal static void RegisterTagSyncHandler()
        {
            // All four handlers register under the "Guilds" category; TagColorResult reuses the
            // generic result printer with a fixed success text.
            NorvetecCore.Messages.RegisterHandler("Guilds", "GuildTagSync", OnGuildTagSync);
            NorvetecCore.Messages.RegisterHandler("Guilds", "RequestTagSync", OnRequestTagSync);
            NorvetecCore.Messages.RegisterHandler("Guilds", "TagColor", OnTagColor);
            NorvetecCore.Messages.RegisterHandler("Guilds", "TagColorResult", (r) => HandleSimpleResultReply(r, "Tag color updated."));
        }

        private static void OnRequestTagSync(MessageEnvelope envelope)
        {
            if (!IsServerAuthority()) return;
            // An invalid sender id is dropped silently. The snapshot goes to everyone: the others
            // key the requester's tag by his character id, which is new each session.
            if (!envelope.SenderId.IsValid) return;
            BroadcastTagSync();
        }

        /// <summary>
        /// The two setup steps are in separate try blocks so a failed event subscription does not
        /// stop the requester object from being created, and the reverse.
        /// </summary>
        internal static void SubscribeConnectSync()
        {
            try
            {
                NorvetecCore.Events.Subscribe<PlayerConnectedEvent>(OnPlayerConnectedPushTags);
            }
            catch (Exception e)
            {
                Log?.LogWarning("[Guilds] Tag-sync connect subscription failed: " + e.Message);
            }
            try
            {
                var requester = new GameObject("NorvetecTagSyncRequester");
                // DontDestroyOnLoad keeps the requester object alive across Unity scene loads.
                UnityEngine.Object.DontDestroyOnLoad(requester);
                requester.AddComponent<TagSyncRequester>();
            }
            catch (Exception e)
            {
                Log?.LogWarning("[Guilds] Tag-sync requester setup failed: " + e.Message);
            }
        }

        /// <summary>
        /// Only the server answers a connect; it sends that single player a snapshot rather than
        /// broadcasting.
        /// </summary>
        private static void OnPlayerConnectedPushTags(PlayerConnectedEvent evt)
        {
            if (evt == null || !evt.PlayerId.IsValid) return;
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            PushTagSyncTo(evt.PlayerId);
        }

        /// <summary>
        /// Server-side tag map: every connected player in a tagged guild, keyed by the
        /// user id of the peer's character id, to that guild's tag. Never throws -
        /// returns whatever it could resolve.
        /// </summary>
        internal static Dictionary<long, string> BuildTagMap()
        {
            // The map starts empty and is returned as-is on any early exit, so callers always get
            // a dictionary.
            var map = new Dictionary<long, string>();
            try
            {
                if (ZNet.instance == null) return map;
                var players = ZNet.instance.GetPlayerList();
                if (players == null) return map;
                // One GetConnectedPeers per pass, not per player.
                List<ZNetPeer> peers;
                // If the peer list cannot be read, no tags can be matched, so an empty map is
                // returned.
                try { peers = ZNet.instance.GetConnectedPeers(); } catch (Exception) { return map; }
                if (peers == null) return map;
                foreach (var pInfo in players)
                {
                    StablePlayerId pid;
                    // Players whose platform id cannot be converted are skipped instead of
                    // aborting the pass.
                    try { pid = StablePlayerId.FromPlatformUserId(pInfo.m_userInfo.m_id); }
                    catch (Exception) { continue; }
                    if (!pid.IsValid) continue;
                    // Players not in a guild, or in a guild without a tag, get no entry.
                    var guild = FindGuildContaining(pid);
                    if (guild == null || string.IsNullOrEmpty(guild.Tag)) continue;
                    // Matches the player to a peer by character id. The map key is the character's
                    // UserID, which is how clients identify the player's character.
                    foreach (var peer in peers)
                    {
                        if (peer == null) continue;
                        try
                        {
                            if (!peer.m_characterID.Equals(pInfo.m_characterID)) continue;
                            if (peer.m_characterID.IsNone()) continue; // unbound peer = no tag to give anyway
                            // The first tag found for a user id wins; later duplicates are
                            // ignored.
                            if (!map.ContainsKey(peer.m_characterID.UserID))
                                map[peer.m_characterID.UserID] = guild.Tag;
                        }
                        catch (Exception) { /* match logic must not block the rest */ }
                    }
                }
            }
            catch (Exception e)
            {
                Log?.LogWarning("[Guilds] Tag map build failed: " + e.Message);
            }
            return map;
        }

        /// <summary>
        /// Tag map, then a tag-color table (tag -> guild.TagColorHex, for every tagged
        /// guild), then the hall guard table, in ONE message - an older client simply
        /// stops reading after the part it knows.
        /// </summary>
        internal static byte[] EncodeTagSync(Dictionary<long, string> map)
        {
            // Entries are filtered before writing so the count written matches the pairs that
            // follow, e.g. a map {0:"AB", 7:"CD"} writes count 1 then (7,"CD").
            var pairs = new List<KeyValuePair<long, string>>();
            if (map != null)
                foreach (var kv in map)
                {
                    // Stops at MaxTagSyncEntries, the same cap the client enforces on read, so a
                    // server snapshot never exceeds what a client accepts.
                    if (pairs.Count >= MaxTagSyncEntries) break;
                    if (kv.Key == 0 || string.IsNullOrEmpty(kv.Value)) continue;
                    pairs.Add(kv);
                }
            // Section one: int count, then per entry a long user id and a string tag.
            var p = new ZPackage();
            p.Write(pairs.Count);
            foreach (var kv in pairs)
            {
                p.Write(kv.Key);
                p.Write(kv.Value);
            }

            // v2 suffix: count of (tag, colorHex) pairs for every tagged guild.
            try
            {
                var colors = new List<KeyValuePair<string, string>>();
                // Section two: int count, then (tag, color hex) pairs. Guilds without a tag or
                // without a color are left out.
                foreach (var g in AllGuilds())
                {
                    if (g == null || string.IsNullOrEmpty(g.Tag) || string.IsNullOrEmpty(g.TagColorHex)) continue;
                    // Capped at 64 to match the client's 64 limit for this section.
                    if (colors.Count >= 64) break; // cap the suffix
                    colors.Add(new KeyValuePair<string, string>(g.Tag, g.TagColorHex));
                }
                p.Write(colors.Count);
                foreach (var kv in colors)
                {
                    p.Write(kv.Key);
                    p.Write(kv.Value);
                }
            }
            catch (Exception e)
            {
                Log?.LogWarning("[Guilds] Tag color table failed (tags still sync): " + e.Message);
            }

            // v3 suffix: hall door guards. count, then per guard:
            //   float X, float Z, float Radius, int memberCount, string member…
            try
            {
                // Section three is written after the color table because the client reads the
                // sections in sequence from the same package.
                var guards = BuildHallGuards();
                p.Write(guards.Count);
                foreach (var guard in guards)
                {
                    p.Write(guard.X);
                    p.Write(guard.Z);
                    p.Write(guard.Radius);
                    p.Write(guard.Allowed.Count);
                    // Null member ids are written as empty strings; the client drops empty members
                    // when decoding.
                    foreach (var member in guard.Allowed) p.Write(member ?? string.Empty);
                }
            }
            catch (Exception e)
            {
                Log?.LogWarning("[Guilds] Hall guard table failed (tags still sync): " + e.Message);
            }
            // One byte array holds all three sections; callers send it unchanged.
            return p.GetArray();
        }

        /// <summary>
        /// Push the current tag map to every connected player. Receivers overwrite their
        /// cache, so a smaller map correctly retracts a leaver's tag. Failures are
        /// swallowed - a missed sync self-heals on the next push.
        /// </summary>
        internal static void BroadcastTagSync()
        {
            try
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
                // Encoded once and the same bytes are sent to every player, so all clients get an
                // identical snapshot.
                var body = EncodeTagSync(BuildTagMap());
                var players = ZNet.instance.GetPlayerList();
                if (players == null) return;
                var sent = 0;
                foreach (var pInfo in players)
                {
                    StablePlayerId pid;
                    try { pid = StablePlayerId.FromPlatformUserId(pInfo.m_userInfo.m_id); }
                    catch (Exception) { continue; }
                    if (!pid.IsValid) continue;
                    // Players without a resolvable peer (id 0) are skipped.
                    var peerUid = FindPeerForPlayer(pid);
                    if (peerUid == 0) continue;
                    var env = new MessageEnvelope
                    {
                        ProtocolVersion = 1,
                        Category = "Guilds",
                        MessageType = "GuildTagSync",
                        SenderId = pid,
                        SequenceNumber = 0,
                        PayloadBytes = body,
                    };
                    // Only sends that report success are counted in the log line.
                    if (NorvetecCore.Transport.Send(peerUid, env)) sent++;
                }
                Log?.LogInfo("[Guilds] Tag sync broadcast: " + body.Length + " bytes to " + sent + " player(s).");
            }
            catch (Exception e)
            {
                Log?.LogWarning("[Guilds] Tag sync broadcast failed: " + e.Message);
            }
        }

        /// <summary>Targeted push of the current tag map to one player.</summary>
        internal static void PushTagSyncTo(StablePlayerId to)
        {
            try
            {
                // Only the server builds snapshots; a client calling this does nothing.
                if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
                var peerUid = FindPeerForPlayer(to);
                if (peerUid == 0) return;
                var env = new MessageEnvelope
                {
                    ProtocolVersion = 1,
                    Category = "Guilds",
                    MessageType = "GuildTagSync",
                    SenderId = to,
                    SequenceNumber = 0,
                    PayloadBytes = EncodeTagSync(BuildTagMap()),
                };
                NorvetecCore.Transport.Send(peerUid, env);
            }
            catch (Exception e)
            {
                Log?.LogWarning("[Guilds] Tag sync push failed: " + e.Message);
            }
        }

        /// <summary>
        /// Client receiver: decode the tag map into the cache (whole-cache overwrite).
        /// Decoded fully before touching the cache so a truncated payload can never
        /// install a partial map.
        /// </summary>
        private static void OnGuildTagSync(MessageEnvelope envelope)
        {
            // Dedicated servers render no overhead tags, so they ignore snapshots; a listen host
            // still installs them.
            if (ZNet.instance != null && ZNet.instance.IsDedicated()) return; // snapshot is for clients
            var decoded = new Dictionary<long, string>();
            ZPackage p = null;
            try
            {
                p = new ZPackage(envelope.PayloadBytes ?? new byte[0]);
                var count = p.ReadInt();
                // A count outside 0..MaxTagSyncEntries returns with the old cache and skips the
                // color and guard sections too.
                if (count < 0 || count > MaxTagSyncEntries) return;
                for (int i = 0; i < count; i++)
                {
                    var id = p.ReadLong();
                    // Tags are sanitized on receipt so brackets or rich-text markers from the wire
                    // cannot reach the overhead label.
                    var tag = SanitizeTag(p.ReadString());
                    if (id == 0 || string.IsNullOrEmpty(tag)) continue;
                    // The first tag per id is kept, mirroring the server's first-wins rule.
                    if (!decoded.ContainsKey(id)) decoded[id] = tag;
                }
            }
            catch (Exception)
            {
                return; // malformed - keep the previous cache rather than half-install
            }
            // Only reached after the whole tag section decoded. The full replacement means a
            // player missing from the snapshot loses their tag.
            TagCache.Clear();
            foreach (var kv in decoded) TagCache[kv.Key] = kv.Value;
            Log?.LogInfo("[Guilds] Tag sync received: " + TagCache.Count + " tagged player(s).");

            // p holds the read position just past the tag section, which is where the color table
            // begins.
            if (p == null) return;
            try
            {
                // Reads the color count from where the tag section ended; a payload without this
                // section throws here and the catch leaves TagColorCache unchanged.
                var colorCount = p.ReadInt();
                // A count outside 0..64 skips installation but still continues to the guard
                // section from the current position.
                if (colorCount >= 0 && colorCount <= 64)
                {
                    var decodedColors = new Dictionary<string, string>();
                    for (int i = 0; i < colorCount; i++)
                    {
                        var tag = SanitizeTag(p.ReadString());
                        var color = p.ReadString();
                        if (string.IsNullOrEmpty(tag) || string.IsNullOrEmpty(color)) continue;
                        if (!decodedColors.ContainsKey(tag)) decodedColors[tag] = color;
                    }
                    // Replaced only after every pair was read, so a torn color table never
                    // partially overwrites colors.
                    TagColorCache.Clear();
                    foreach (var kv in decodedColors) TagColorCache[kv.Key] = kv.Value;
                }
            }
            catch (Exception)
            {
                // v1 server/payload: no color table. Tags render with the default color.
            }

            // v3 hall-guard suffix (see EncodeTagSync). Any read failure - including
            // a missing suffix from an older server - installs NOTHING, so a partial
            // guard list can never half-apply.
            try
            {
                // Continues from the color table's end; guard data is read in the order
                // EncodeTagSync wrote it: X, Z, Radius, member count, members.
                var guardCount = p.ReadInt();
                if (guardCount >= 0 && guardCount <= 64)
                {
                    var decodedGuards = new List<HallGuard>(guardCount);
                    for (int i = 0; i < guardCount; i++)
                    {
                        var guard = new HallGuard();
                        guard.X = p.ReadSingle();
                        guard.Z = p.ReadSingle();
                        guard.Radius = p.ReadSingle();
                        var memberCount = p.ReadInt();
                        // Throwing here, rather than skipping, aborts the whole guard install,
                        // since a bad count leaves the read position unreliable.
                        if (memberCount < 0 || memberCount > MaxTagSyncEntries)
                            throw new Exception("guard member count out of range");
                        for (int m = 0; m < memberCount; m++)
                        {
                            var member = p.ReadString();
                            if (!string.IsNullOrEmpty(member)) guard.Allowed.Add(member);
                        }
                        // Guards with zero or negative radius are dropped, matching the server,
                        // which never builds them.
                        if (guard.Radius > 0f) decodedGuards.Add(guard);
                    }
                    // The cache is swapped only after the whole list decoded.
                    HallGuardCache.Clear();
                    HallGuardCache.AddRange(decodedGuards);
                }
            }
            catch (Exception)
            {
                // v1-v2 server, or a torn suffix: leave HallGuardCache untouched.
            }
        }

        /// <summary>
        /// This server's hall guard footprints: every guild with a registered hall
        /// location, allowing the members whose rank grants hall containers. Returns
        /// whatever was built on failure; never throws.
        /// </summary>
        internal static List<HallGuard> BuildHallGuards()
        {
            // Each guard is a circle on the X/Z plane at the hall's registered center, plus the
            // member ids whose rank grants HallContainers.
            var guards = new List<HallGuard>();
            try
            {
                foreach (var guild in AllGuilds())
                {
                    // Guilds without a hall location id produce no guard.
                    if (guild == null || string.IsNullOrEmpty(guild.HallLocationId)) continue;
                    IRegisteredLocation location = null;
                    // A lookup that throws skips this guild only.
                    try { location = NorvetecCore.Locations.GetById(guild.HallLocationId); }
                    catch (Exception) { continue; }
                    // Locations with no positive radius are skipped because the client would
                    // discard them anyway.
                    if (location == null || location.Radius <= 0f) continue;

                    var guard = new HallGuard
                    {
                        X = location.CenterPosition.x,
                        Z = location.CenterPosition.z,
                        Radius = location.Radius,
                    };
                    foreach (var member in guild.Members)
                    {
                        // Members without a stored id cannot be matched on the client, so they are
                        // skipped.
                        if (member == null || string.IsNullOrEmpty(member.StablePlayerIdValue)) continue;
                        try
                        {
                            var rank = RankOf(guild, member);
                            // Flag test: the rank is allowed when the HallContainers bit is set,
                            // whatever other bits it has.
                            if (rank != null && (rank.Permissions & GuildPermission.HallContainers) != 0)
                                guard.Allowed.Add(member.StablePlayerIdValue);
                        }
                        catch (Exception) { }
                    }
                    guards.Add(guard);
                    // The check runs after adding, so at most 64 guards are returned, matching the
                    // client's cap.
                    if (guards.Count >= 64) break;
                }
            }
            catch (Exception e)
            {
                Log?.LogWarning("[Guilds] Hall guard build failed: " + e.Message);
            }
            return guards;
        }

        // === HALL DOOR GUARD (client side of the server's hall guard) =====

        /// <summary>
        /// False for an empty player id, or inside a guarded hall footprint whose
        /// allowed list does not include this player; true everywhere else.
        /// </summary>
        internal static bool HallGuardAllows(float x, float z, string stablePlayerIdValue)
        {
            // With no player id the player is refused everywhere, even outside every hall.
            if (string.IsNullOrEmpty(stablePlayerIdValue)) return false;
            try
            {
                // The first guard whose circle contains the point decides; with overlapping halls,
                // the earlier cache entry wins.
                foreach (var guard in HallGuardCache)
                {
                    if (guard == null || guard.Radius <= 0f) continue;
                    var dx = x - guard.X;
                    var dz = z - guard.Z;
                    // The boundary counts as inside, e.g. guard at (0,0) radius 10 and point
                    // (6,8): 36+64=100 is not greater than 100, so the guard applies.
                    if (dx * dx + dz * dz > guard.Radius * guard.Radius) continue;
                    // Inside a hall, only ids in that guard's Allowed list pass.
                    return guard.Allowed.Contains(stablePlayerIdValue);
                }
            }
            catch (Exception) { }
            // Outside every guard, and on any exception, the player is allowed.
            return true;
        }

        /// <summary>Strips brackets and rich-text angle brackets from a synced tag.</summary>
        internal static string SanitizeTag(string tag)
        {
            if (string.IsNullOrEmpty(tag)) return tag;
            // Each character is removed, not just pairs, e.g. "[AB<c>]" becomes "ABc"; a tag made
            // only of these characters becomes empty and callers skip it.
            return tag.Replace("[", string.Empty).Replace("]", string.Empty).Replace("<", string.Empty).Replace(">", string.Empty);
        }
    }
}
