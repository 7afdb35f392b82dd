using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Norvetec.Core;
using Norvetec.Core.Chat;
using Norvetec.Core.Identity;
using Norvetec.Core.Networking;
using Norvetec.Guilds.Data;
using UnityEngine;

namespace Norvetec.Guilds
{
    /// <summary>
    /// Guild-hall vault locks: a Harmony postfix on <see cref="Container.CheckAccess"/> that, for containers
    /// inside a guild hall footprint, allows only members of that guild (ALWAYS_ON, no opt-in).
    /// </summary>
    /// <remarks>
    /// <para>
    /// It is a DENY-ONLY postfix: anything the game already allows (e.g. an admin) is left allowed, so
    /// vanilla behavior is preserved everywhere; we only ever flip a would-be-allow to deny for
    /// non-members. We deliberately do NOT try to allow anyone - authorization across the box+network
    /// code paths is exactly what <c>Container.CheckAccess</c> already decides.
    /// </para>
    /// <para>
    /// <b>Why the opener id is derived from the character's UserID.</b> The access id the game passes into
    /// <c>CheckAccess</c> is the character ZDO's 64-bit UserID, not the platform PlatformUserID.
    /// We look the connected player up by that UserID then map PlatformUserID to the canonical
    /// STABLE id via <see cref="StablePlayerId.FromPlatformUserId"/> - never feed a raw id into
    /// membership checks.
    /// </para>
    /// </remarks>
    public static partial class GuildService
    {
        /// <summary>
        /// Patches <c>Container.CheckAccess(long playerID)</c> with the deny-only guard. Fail-soft:
        /// if the game ever changes the signature, the guard simply stays off (containers revert to
        /// free/vanilla) rather than breaking anything.
        /// </summary>
        internal static void ApplyChestGuardPatch()
        {
            try
            {
                // Confirm the overload still exists before patching (break-detection).
                MethodInfo checkAccess = typeof(Container).GetMethod("CheckAccess",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (checkAccess == null)
                {
                    if (Log != null)
                    {
                        Log.LogWarning("[Guilds] Container.CheckAccess not found - hall chest locks disabled. Game may have updated (R-008).");
                    }
                    return;
                }

                // Resolve our postfix BY NAME via reflection and patch through the
                // (MethodBase, HarmonyMethod) overload.
                MethodInfo postfix = typeof(GuildService).GetMethod("CheckAccessPostfix",
                    BindingFlags.NonPublic | BindingFlags.Static);
                if (_chestGuardHarmony == null)
                {
                    _chestGuardHarmony = new Harmony("com.norvetec.guilds.chestguard");
                }
                _chestGuardHarmony.Patch(checkAccess, postfix: new HarmonyMethod(postfix));

                if (Log != null)
                {
                    Log.LogInfo("[Guilds] Chest-guard patch applied to Container::CheckAccess (deny-only).");
                }
            }
            catch (Exception ex)
            {
                if (Log != null)
                {
                    Log.LogWarning("[Guilds] Chest-guard patch failed - vanilla container rules: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Harmony postfix. DENY-ONLY: only ever changes a PASS into a DENY for non-members inside a hall.
        /// Never flips a DENY to a PASS, never throws into the game (all errors swallowed -> result untouched).
        /// </summary>
        /// <param name="__instance">The container whose access is being checked.</param>
        /// <param name="playerID">The access id the game passed: the CHARACTER ZDO's UserID. NOT the platform id.</param>
        /// <param name="__result">The true/false CheckAccess result; may be flipped true -> false.</param>
        private static void CheckAccessPostfix(Container __instance, long playerID, ref bool __result)
        {
            // Deny-only: respect whatever the game already allowed (admins, creator, open containers).
            if (!__result) return;

            try
            {
                if (__instance == null) return;

                // Only hall footprints are guarded. Fail-open (leave vanilla) if the position is unavailable.
                Vector3 pos;
                // The transform read has its own guard so that a container with no usable position
                // falls back to the game's answer instead of reaching the outer catch.
                try { pos = __instance.transform.position; }
                catch (Exception) { return; }

                // Resolve the opener's stable id. -1 / unknown / no online match -> leave vanilla rules.
                string openerId = ResolveOpenerId(playerID);
                // An opener who is not in the online player list, or whose platform id gives no
                // valid stable id, is never locked out here, so hall locks apply only to connected
                // players who can be identified.
                if (string.IsNullOrEmpty(openerId)) return;

                // Membership evaluated on the CANONICAL STABLE id, never the raw access id.
                bool allowed;
                // Only x and z are passed, so hall footprints are two-dimensional and a
                // container's height never matters.
                try { allowed = HallGuardAllows(pos.x, pos.z, openerId); }
                catch (Exception) { return; }

                if (allowed) return; // member (or outside any hall) -> leave the game's allow in place

                // This is the only place the result changes, and the change is always true to
                // false.
                __result = false;
                // Feedback comes after the deny so a failure while printing cannot stop the deny
                // from taking effect.
                DenyFeedback();
            }
            catch (Exception)
            {
                // Never let a guild-lock failure break container access for anyone.
            }
        }

        /// <summary>
        /// Maps a CheckAccess playerID (character ZDO UserID) to the canonical stable id of the connected
        /// player, or null if unknown.
        /// </summary>
        private static string ResolveOpenerId(long characterUserId)
        {
            try
            {
                if (ZNet.instance == null) return null;
                List<ZNet.PlayerInfo> list = ZNet.instance.GetPlayerList();
                if (list == null) return null;

                foreach (ZNet.PlayerInfo player in list)
                {
                    try
                    {
                        // The character's ZDO UserID is the value the game hands to CheckAccess.
                        if (player.m_characterID.UserID != characterUserId) continue;

                        // Canonical identity: PLATFORM id -> stable. Never trust the access id as a member key.
                        StablePlayerId id = StablePlayerId.FromPlatformUserId(player.m_userInfo.m_id);
                        // An invalid stable id does not end the loop, so a later row with the same
                        // character UserID can still resolve.
                        if (id.IsValid) return id.Value;
                    }
                    catch (Exception)
                    {
                        // Skip a bad row; keep scanning.
                    }
                }
            }
            catch (Exception)
            {
                // Fall through to fail-open null.
            }
            // Null means "unknown opener", and the postfix treats that as leave-vanilla.
            return null;
        }

        /// <summary>
        /// Shows the "guild members only" denial in the local player's chat.
        /// Debounced (one per 2 seconds) because CheckAccess runs repeatedly while the player
        /// holds E on a denied vault. Local client only (a dedicated server has no HUD).
        /// </summary>
        private static void DenyFeedback()
        {
            try
            {
                // Dedicated server has no local HUD; skip cleanly (matches the server-neutral rule).
                if (ZNet.instance != null && ZNet.instance.IsDedicated()) return;
                // CheckAccess fires on every frame of an interaction, so without this two-second
                // window one held key would flood chat.
                if ((DateTime.UtcNow - _lastDenyFeedback).TotalSeconds < 2.0) return;
                // The timestamp is set before printing, so a print that throws still starts the
                // debounce window.
                _lastDenyFeedback = DateTime.UtcNow;
                Print("Locked: guild members only.");
            }
            catch (Exception)
            {
                // HUD unavailable -> silent (the deny itself is already enforced).
            }
        }

        /// <summary>
        /// Single, mod-wide log source, shared from the host plugin.
        /// </summary>
        internal static ManualLogSource Log => GuildsPlugin.Log;

        /// <summary>
        /// Called once from <see cref="GuildsPlugin.Awake"/>. Registers every inbound message handler this mod
        /// owns.
        /// </summary>
        public static void RegisterHandlers()
        {
            NorvetecCore.Messages.RegisterHandler("Guilds", "CreateGuild", OnCreateGuild);
            NorvetecCore.Messages.RegisterHandler("Guilds", "CreateGuildResult", OnCreateGuildResult);

            RegisterTagSyncHandler();
            RegisterMembershipHandlers();
            RegisterManagementHandlers();
            RegisterQueryHandlers();
            RegisterChatHandlers();
            RegisterHallExperienceHandlers();
            RegisterRankHandlers();
            RegisterAllianceHandlers();
        }

        private static void OnCreateGuild(MessageEnvelope envelope)
        {
            // Server-authoritative. On a listen server the host also receives its own client
            // messages, but it is already the server, so creation still runs exactly once.
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }

            StablePlayerId leaderId = envelope.SenderId;
            if (!leaderId.IsValid)
            {
                if (Log != null) Log.LogWarning("[Guilds] CreateGuild from an unresolvable identity; refused.");
                return;
            }

            string name;
            string tag;
            string parseError;
            // The payload holds two length-prefixed strings written by EncodeCreatePayload in the
            // order name then tag; reading them in another order swaps the fields.
            if (!TryReadCreatePayload(envelope.PayloadBytes, out name, out tag, out parseError))
            {
                ReplyResult(leaderId, "CreateGuildResult", false, parseError, string.Empty);
                return;
            }

            // Validation runs on the SERVER - never trust the wire.
            string validation;
            if (!ValidateNameAndTag(name, tag, out validation))
            {
                ReplyResult(leaderId, "CreateGuildResult", false, validation, string.Empty);
                return;
            }

            // One-guild-per-player invariant (guard against re-sent/duplicate create packets).
            if (FindGuildContaining(leaderId) != null)
            {
                ReplyResult(leaderId, "CreateGuildResult", false, "You are already in a guild. Leave it first.", string.Empty);
                return;
            }

            // Build the guild with the leader as founder and default ranks.
            Guild guild = new Guild
            {
                SchemaVersion = 1,
                GuildId = Guid.NewGuid().ToString("N"),
                Name = name,
                Tag = tag,
                Charter = string.Empty,
                FounderStablePlayerIdValue = leaderId.Value,
                CreatedAtUtc = DateTime.UtcNow,
            };

            GuildRank founder = new GuildRank
            {
                RankId = "founder",
                Name = "Founder",
                Permissions = GuildPermission.AllFounderPermissions,
                Tier = 100,
            };
            GuildRank officer = new GuildRank
            {
                RankId = "officer",
                Name = "Officer",
                Permissions = GuildPermission.InviteMembers | GuildPermission.KickMembers | GuildPermission.ManageAnnouncements | GuildPermission.OfficerChat | GuildPermission.HallContainers | GuildPermission.ManageTreasury,
                Tier = 50,
            };
            GuildRank member = new GuildRank
            {
                RankId = "member",
                Name = "Member",
                Permissions = GuildPermission.HallContainers,
                Tier = 0,
            };
            // Ranks must exist before the founder member is added, because RankOf resolves a
            // member through guild.Ranks by RankId.
            guild.Ranks.Add(founder);
            guild.Ranks.Add(officer);
            guild.Ranks.Add(member);

            guild.Members.Add(new GuildMember
            {
                StablePlayerIdValue = leaderId.Value,
                RankId = founder.RankId,
                JoinedAtUtc = guild.CreatedAtUtc,
                DisplayNameCache = ResolveDisplayName(leaderId),
            });

            // The history entry is added before the first save so that the creation record is
            // stored with the guild.
            AppendHistory(guild, "Created", leaderId, null, "Guild '" + name + "' [" + tag + "] founded.");

            // If the save fails, nothing below runs: no discovery record, no event, no broadcast.
            // The player then stays guild-less everywhere.
            if (!TrySaveGuild(guild))
            {
                ReplyResult(leaderId, "CreateGuildResult", false, "Server failed to save the guild. Try again.", string.Empty);
                return;
            }

            // Discovery record: direct store save so a brand-new, possibly offline, player
            // resolves correctly when the tag propagates in the roster.
            NorvetecCore.Players.SetGuild(leaderId, guild.GuildId);

            NorvetecCore.Events.Publish(new GuildCreatedEvent("Guilds", guild.GuildId, leaderId));

            if (Log != null) Log.LogInfo("[Guilds] Created '" + name + "' [" + tag + "] founded by " + leaderId);

            // The tag sync goes out first, so clients hold the new tag before the roster that
            // refers to it arrives.
            BroadcastTagSync();
            PublishRosterSync(guild, false);

            // The reply goes last and carries the tag in the extra field, which
            // OnCreateGuildResult prints.
            ReplyResult(leaderId, "CreateGuildResult", true, null, guild.Tag);
        }

        private static void OnCreateGuildResult(MessageEnvelope envelope)
        {
            // A dedicated server never receives this; only the creator's client does.
            if (ZNet.instance != null && ZNet.instance.IsDedicated()) return;

            bool ok;
            string reason;
            string tag;
            if (!TryReadSimpleResult(envelope.PayloadBytes, out ok, out reason, out tag))
            {
                PrintError("Guild creation reply was unreadable.");
                return;
            }

            if (ok)
            {
                PrintOk("Guild [" + tag + "] created.");
            }
            else
            {
                PrintError("Could not create guild: " + reason);
            }
        }

        private static void HandleCreate(string[] args)
        {
            // args[0] is "guild" and args[1] is "create", so a name and a tag need at least four
            // tokens. The last token is the tag; a name that contains spaces is joined back from the
            // tokens before it.
            if (args.Length < 4)
            {
                Print("Usage: /guild create <name> <tag>");
                return;
            }

            SendToServer("CreateGuild", EncodeCreatePayload(string.Join(" ", args, 2, args.Length - 3), args[args.Length - 1]), "Requesting guild creation...");
        }

        /// <summary>
        /// Pure validation of a guild name and tag. Trims are NOT applied
        /// here - the caller passes the already-split tokens, so internal spaces in a name are
        /// preserved.
        /// </summary>
        internal static bool ValidateNameAndTag(string name, string tag, out string reason)
        {
            // The rules run on the server in this order, and the first one that fails is the
            // reason sent back. For example, an empty tag on an overlong name reports only the
            // name.
            if (string.IsNullOrWhiteSpace(name))
            {
                reason = "Guild name cannot be empty.";
                return false;
            }
            if (name.Length > MaxNameLength)
            {
                reason = "Guild name is too long (max " + MaxNameLength + ").";
                return false;
            }
            // Angle brackets are refused so a name cannot inject rich-text markup into chat or the
            // HUD.
            if (name.IndexOfAny(new char[] { '<', '>' }) >= 0)
            {
                reason = "Guild name cannot contain < or >.";
                return false;
            }
            if (string.IsNullOrWhiteSpace(tag))
            {
                reason = "Guild tag cannot be empty.";
                return false;
            }
            // A tag is at most 6 characters. "ABCDEF" passes and "ABCDEFG" fails.
            if (tag.Length > MaxTagLength)
            {
                reason = "Guild tag is too long (max " + MaxTagLength + ").";
                return false;
            }
            // Square brackets are refused because the tag is shown wrapped in [ ], as in the
            // creation messages.
            if (tag.IndexOfAny(new char[] { '[', ']', '<', '>' }) >= 0)
            {
                reason = "Guild tag cannot contain [ ] < or >.";
                return false;
            }

            reason = null;
            return true;
        }

        internal static Guild FindGuildContaining(StablePlayerId player)
        {
            foreach (string id in GuildStores.Guilds.ListKeys())
            {
                Guild g = GuildStores.Guilds.Load(id);
                // Because each player is in at most one guild, the first match is the only one.
                if (g != null && g.Members.Any(m => m.StablePlayerIdValue == player.Value))
                {
                    // Lazy migration: persist any founder/officer rank-bit defaults added in a later build.
                    if (EnsureRankBits(g)) TrySaveGuild(g);
                    return g;
                }
            }
            return null;
        }

        /// <summary>Loads a guild for a permission check and migrates founder/officer rank defaults (OfficerChat/ManageTreasury/HallContainers) in.</summary>
        internal static Guild LoadGuild(string guildId)
        {
            if (string.IsNullOrEmpty(guildId)) return null;
            Guild g = GuildStores.Guilds.Load(guildId);
            if (g != null && EnsureRankBits(g)) TrySaveGuild(g);
            return g;
        }

        /// <summary>Grants newly-defined guild permission bits to legacy ranks that lack them. Returns true if a save is needed.</summary>
        internal static bool EnsureRankBits(Guild guild)
        {
            bool changed = false;
            foreach (GuildRank r in guild.Ranks)
            {
                if (r == null) continue;
                // Rank ids are compared case-insensitively here, while RankOf compares them
                // exactly.
                bool elevated = string.Equals(r.RankId, "founder", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(r.RankId, "officer", StringComparison.OrdinalIgnoreCase);
                // Officers + founder get officer-chat / treasury (the priority flags).
                if (elevated && (r.Permissions & GuildPermission.OfficerChat) == 0)
                { r.Permissions |= GuildPermission.OfficerChat; changed = true; }
                if (elevated && (r.Permissions & GuildPermission.ManageTreasury) == 0)
                { r.Permissions |= GuildPermission.ManageTreasury; changed = true; }
                // Every trusted rank (founder/officer/member) gets hall-container access.
                if ((elevated || string.Equals(r.RankId, "member", StringComparison.OrdinalIgnoreCase))
                    && (r.Permissions & GuildPermission.HallContainers) == 0)
                { r.Permissions |= GuildPermission.HallContainers; changed = true; }
            }
            return changed;
        }

        /// <summary>
        /// True when a member may use officer-only channels/privileges: the canonical Officer rank OR any
        /// rank granted OfficerChat (so custom ranks can be created as officer-equivalent).
        /// </summary>
        internal static bool HasOfficerAccess(Guild guild, GuildMember member)
        {
            if (guild == null || member == null) return false;
            // The canonical officer rank passes even if its OfficerChat bit has been cleared.
            if (IsOfficerRankId(member.RankId)) return true;
            GuildRank rank = RankOf(guild, member);
            return rank != null && (rank.Permissions & GuildPermission.OfficerChat) != 0;
        }

        /// <summary>Enumerates every guild record the store currently holds.</summary>
        internal static IEnumerable<Guild> AllGuilds()
        {
            foreach (string id in GuildStores.Guilds.ListKeys())
            {
                Guild g = GuildStores.Guilds.Load(id);
                if (g != null) yield return g;
            }
        }

        internal static GuildMember FindMember(Guild guild, string stablePlayerIdValue)
        {
            return guild.Members.FirstOrDefault(m => m.StablePlayerIdValue == stablePlayerIdValue);
        }

        internal static GuildMember FindMemberByName(Guild guild, string name)
        {
            // The match uses the cached display name, which may be stale, and returns the first of
            // any members that share a name.
            return guild.Members.FirstOrDefault(m => string.Equals(m.DisplayNameCache, name, StringComparison.OrdinalIgnoreCase));
        }

        internal static GuildRank RankOf(Guild guild, GuildMember member)
        {
            if (member == null) return null;
            // A member whose RankId matches no rank gets null, and TryAuthorize then refuses that
            // member.
            return guild.Ranks.FirstOrDefault(r => r.RankId == member.RankId);
        }

        /// <summary>
        /// Authorizes a server-side management action against the stored guild. Passes when the
        /// actor is a member whose rank holds every required flag. All server-authoritative.
        /// </summary>
        internal static bool TryAuthorize(Guild guild, StablePlayerId actor, GuildPermission required, out GuildMember actingMember, out GuildRank actingRank, out string reason)
        {
            actingMember = FindMember(guild, actor.Value);
            actingRank = RankOf(guild, actingMember);
            if (actingMember == null || actingRank == null)
            {
                reason = "You are not a recognised member of this guild.";
                return false;
            }

            // Every bit in required must be present. For example, requiring
            // InviteMembers|KickMembers against a rank with only InviteMembers fails.
            if ((actingRank.Permissions & required) != required)
            {
                reason = "Your rank cannot do that.";
                return false;
            }

            reason = null;
            return true;
        }

        internal static bool TryGetActorAndGuild(MessageEnvelope envelope, out StablePlayerId actor, out Guild guild, out string reason)
        {
            actor = envelope.SenderId;
            guild = null;
            if (!actor.IsValid)
            {
                reason = "Unresolvable identity.";
                return false;
            }

            // A guild found here has already been through the rank-bit migration inside
            // FindGuildContaining.
            guild = FindGuildContaining(actor);
            if (guild == null)
            {
                reason = "You are not in a guild.";
                return false;
            }

            reason = null;
            return true;
        }

        internal static void AppendHistory(Guild guild, string eventType, StablePlayerId actor, StablePlayerId? target, string details)
        {
            guild.HistoryLog.Add(new GuildHistoryEntry
            {
                EventType = eventType,
                ActorStablePlayerIdValue = actor.Value,
                TargetStablePlayerIdValue = target.HasValue ? target.Value.Value : null,
                AtUtc = DateTime.UtcNow,
                Details = details,
            });
            // Bound the log so one guild cannot grow it without limit.
            while (guild.HistoryLog.Count > Guild.MaxHistoryEntries)
            {
                guild.HistoryLog.RemoveAt(0);
            }
        }

        internal static bool TrySaveGuild(Guild guild)
        {
            try
            {
                GuildStores.Guilds.Save(guild.GuildId, guild);
                return true;
            }
            catch (Exception ex)
            {
                if (Log != null) Log.LogError("[Guilds] Failed to persist guild '" + guild.GuildId + "': " + ex);
                return false;
            }
        }

        internal static string ResolveDisplayName(StablePlayerId id)
        {
            try
            {
                if (ZNet.instance != null)
                {
                    foreach (ZNetPeer peer in ZNet.instance.GetConnectedPeers())
                    {
                        // A peer is matched by stable id first, and then its character id is
                        // paired with the player-list row that holds the name.
                        if (PeerIdentity.FromPeer(peer) != id)
                        {
                            continue;
                        }

                        foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList())
                        {
                            if (peer.m_characterID.Equals(info.m_characterID))
                            {
                                return info.m_name;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Fall through to discovery record / id.
            }

            // The order of fallbacks is live name, then the stored discovery name, then the raw id
            // string. This method never returns null or empty for a valid id.
            IPlayerRecord record = NorvetecCore.Players.GetById(id);
            if (record != null && !string.IsNullOrEmpty(record.DisplayName))
            {
                return record.DisplayName;
            }

            return id.Value;
        }

        internal static StablePlayerId ResolveOnlinePlayerByName(string name)
        {
            if (ZNet.instance == null) return default(StablePlayerId);
            try
            {
                foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList())
                {
                    // Names are compared case-insensitively, and the first online player with a
                    // matching name wins.
                    if (!string.Equals(info.m_name, name, StringComparison.OrdinalIgnoreCase)) continue;
                    foreach (ZNetPeer peer in ZNet.instance.GetConnectedPeers())
                    {
                        if (peer.m_characterID.Equals(info.m_characterID))
                        {
                            return PeerIdentity.FromPeer(peer);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return default(StablePlayerId);
        }

        /// <summary>Server-side position of a player's character, for the mobile hall-anchor refresh.</summary>
        internal static bool TryGetServerPosition(StablePlayerId id, out Vector3 position)
        {
            position = default(Vector3);
            try
            {
                // When ZNet.instance is null this throws and the catch turns it into false.
                foreach (ZNetPeer peer in ZNet.instance.GetConnectedPeers())
                {
                    if (PeerIdentity.FromPeer(peer) != id) continue;
                    // A peer can be connected with no spawned character yet, and then no position
                    // is available.
                    if (peer.m_characterID.IsNone()) return false;
                    ZDO zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
                    if (zdo == null) return false;
                    position = zdo.GetPosition();
                    return true;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Maps a connected player's stable id back to their peer UID so it can be targeted.
        /// No match (the player is offline) returns zero.
        /// </summary>
        internal static long FindPeerForPlayer(StablePlayerId id)
        {
            try
            {
                foreach (ZNetPeer peer in ZNet.instance.GetConnectedPeers())
                {
                    if (PeerIdentity.FromPeer(peer) == id)
                    {
                        // The peer uid is used as the send target; zero is reserved to mean "not
                        // found".
                        return peer.m_uid;
                    }
                }
            }
            catch (Exception)
            {
                // Fallthrough - caller treats 0 as "not found".
            }
            return 0;
        }

        internal static byte[] EncodeSimpleResult(bool ok, string reason, string extra)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(ok);
            pkg.Write(reason ?? string.Empty);
            pkg.Write(extra ?? string.Empty);
            return pkg.GetArray();
        }

        internal static bool TryReadSimpleResult(byte[] bytes, out bool ok, out string reason, out string extra)
        {
            ok = false;
            reason = null;
            extra = null;
            try
            {
                // Null bytes become an empty package, so reading fails and the method returns
                // false instead of throwing.
                ZPackage pkg = new ZPackage(bytes ?? new byte[0]);
                ok = pkg.ReadBool();
                reason = pkg.ReadString();
                // The field order must match EncodeSimpleResult: bool, then reason, then extra.
                extra = pkg.ReadString();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        internal static void ReplyResult(StablePlayerId to, string messageType, bool ok, string reason = null, string extra = null)
        {
            MessageEnvelope reply = new MessageEnvelope
            {
                ProtocolVersion = 1,
                Category = "Guilds",
                MessageType = messageType,
                SenderId = to,
                SequenceNumber = 0,
                PayloadBytes = EncodeSimpleResult(ok, reason, extra),
            };
            long peer = FindPeerForPlayer(to);
            // A zero peer uid would make the send target nobody in particular, so the reply is
            // dropped.
            if (peer == 0)
            {
                // Caller raced a disconnect - drop the package rather than spamming peer 0.
                if (Log != null) Log.LogWarning("[Guilds] " + to + " disconnected before a " + messageType + " reply could be sent.");
                return;
            }
            NorvetecCore.Transport.Send(peer, reply);
        }

        /// <summary>Delivers a guild-defined packet to an online target as a roster push.</summary>
        internal static void PushNotice(StablePlayerId to, string messageType, byte[] payload)
        {
            MessageEnvelope reply = new MessageEnvelope
            {
                ProtocolVersion = 1,
                Category = "Guilds",
                MessageType = messageType,
                SenderId = to,
                SequenceNumber = 0,
                PayloadBytes = payload,
            };
            long peer = FindPeerForPlayer(to);
            if (peer == 0)
            {
                return;
            }
            NorvetecCore.Transport.Send(peer, reply);
        }

        /// <summary>
        /// Shows a plain message in the player's top-left HUD popup via the vanilla "ShowMessage" routed RPC,
        /// for cues like the safe-zone banner and the periodic hall-experience tick. <paramref name="type"/>
        /// is a vanilla <c>MessageHud.MessageType</c> tier.
        /// </summary>
        internal static void PushHudNotice(StablePlayerId to, int type, string text)
        {
            // Only the server may route HUD messages to a specific peer.
            if (!IsServerAuthority()) return;
            if (!to.IsValid || string.IsNullOrEmpty(text)) return;
            long peer = FindPeerForPlayer(to);
            if (peer == 0) return; // player offline
            try
            {
                if (ZRoutedRpc.instance == null) return;
                ZRoutedRpc.instance.InvokeRoutedRPC(peer, "ShowMessage", type, text);
            }
            catch (Exception ex)
            {
                if (Log != null) Log.LogWarning("[Guilds] HUD notice failed for " + to + ": " + ex.Message);
            }
        }

        internal static void HandleSimpleResultReply(MessageEnvelope envelope, string successMessage)
        {
            if (ZNet.instance != null && ZNet.instance.IsDedicated()) return;
            bool ok;
            string reason;
            string extra;
            if (!TryReadSimpleResult(envelope.PayloadBytes, out ok, out reason, out extra))
            {
                PrintError("Server reply was unreadable.");
                return;
            }

            if (ok)
            {
                // On success, a non-empty reason is added after the success text as extra detail.
                PrintOk(successMessage + (string.IsNullOrEmpty(reason) ? string.Empty : " " + reason));
            }
            else
            {
                PrintError("Failed: " + reason);
            }
        }

        internal static void Print(string text)
        {
            ChatPrinter.Print(new ChatMessage { Body = text ?? string.Empty });
        }

        internal static void PrintOk(string text)
        {
            ChatPrinter.Print(new ChatMessage { Body = text ?? string.Empty, BodyColorHex = "#00FF00" });
        }

        internal static void PrintError(string text)
        {
            ChatPrinter.Print(new ChatMessage { Body = text ?? string.Empty, BodyColorHex = "#FF0000" });
        }

        /// <summary>
        /// Resolves the stable id of the local player's OWN character, from the local client's
        /// viewpoint: on a client the first peer is the server connection. On a server,
        /// host self-identity is not resolved and the default (invalid) id is returned.
        /// </summary>
        internal static StablePlayerId ResolveLocalIdentity()
        {
            try
            {
                if (ZNet.instance == null)
                {
                    return default(StablePlayerId);
                }

                // A listen host resolves no identity here, so SendToServer refuses every /guild
                // command made from the host.
                if (ZNet.instance.IsServer())
                {
                    if (Log != null) Log.LogWarning("[Guilds] Host self-identity for /guild commands is not implemented yet.");
                    return default(StablePlayerId);
                }

                List<ZNetPeer> peers = ZNet.instance.GetPeers();
                if (peers == null || peers.Count == 0)
                {
                    return default(StablePlayerId);
                }

                // This relies on the server connection being the first peer in a client's peer
                // list.
                return PeerIdentity.FromPeer(peers[0]);
            }
            catch (Exception)
            {
                return default(StablePlayerId);
            }
        }

        internal static void SendToServer(string messageType, byte[] payload, string pendingMessage = null)
        {
            StablePlayerId localId = ResolveLocalIdentity();
            if (!localId.IsValid)
            {
                Print("Could not resolve your own identity yet - try again in a moment.");
                return;
            }

            MessageEnvelope envelope = new MessageEnvelope
            {
                ProtocolVersion = 1,
                Category = "Guilds",
                MessageType = messageType,
                SenderId = localId,
                SequenceNumber = 0,
                PayloadBytes = payload,
            };

            // The "pending" text appears only after a send has been accepted, so a failed send
            // shows one message instead of two.
            if (!NorvetecCore.Transport.SendToServer(envelope))
            {
                Print("Could not reach the server right now.");
                return;
            }

            if (!string.IsNullOrEmpty(pendingMessage))
            {
                Print(pendingMessage);
            }
        }

        /// <summary>
        /// Dispatches a <c>/guild</c> chat command to its subcommand handler. No subcommand prints
        /// the help; an unknown subcommand prints a hint.
        /// </summary>
        public static void HandleGuildCommand(string[] args)
        {
            if (args == null || args.Length < 2)
            {
                PrintHelp();
                return;
            }

            // Subcommands are matched without regard to case, so "/guild CREATE" works.
            string sub = args[1].ToLowerInvariant();
            switch (sub)
            {
                case "create":
                    HandleCreate(args);
                    return;
                case "invite":
                    HandleInvite(args);
                    return;
                case "accept":
                    HandleRespondToInvite(args, true);
                    return;
                case "decline":
                    HandleRespondToInvite(args, false);
                    return;
                case "leave":
                    HandleLeave(args);
                    return;
                case "kick":
                    HandleKick(args);
                    return;
                case "promote":
                    HandlePromote(args);
                    return;
                case "demote":
                    HandleDemote(args);
                    return;
                case "charter":
                    HandleCharter(args);
                    return;
                case "announce":
                    HandleAnnounce(args);
                    return;
                case "hall":
                    HandleHall(args);
                    return;
                case "disband":
                    HandleDisband(args);
                    return;
                case "info":
                    HandleInfo(args);
                    return;
                case "list":
                    HandleList(args);
                    return;
                case "who":
                    HandleWho(args);
                    return;
                case "transfer":
                    HandleTransfer(args);
                    return;
                case "rank":
                    HandleRank(args);
                    return;
                case "invites":
                    HandleInvites(args);
                    return;
                case "tagcolor":
                    HandleTagColor(args);
                    return;
                case "ally":
                    HandleAlly(args);
                    return;
                case "help":
                    PrintHelp();
                    return;
                default:
                    Print("Unknown /guild subcommand '" + sub + "'. Type /guild help.");
                    return;
            }
        }

        private static void PrintHelp()
        {
            Print("/guild create <name> <tag>");
            Print("/guild invite <player>  |  /guild accept [tag]  |  /guild decline [tag]  |  /guild invites");
            Print("/guild leave  |  /guild kick <player>  |  /guild promote <player>  |  /guild demote <player>");
            Print("/guild charter <text>  |  /guild announce <text>  |  /guild hall register <radius> | clear | locate | show");
            Print("/guild info [name]  |  /guild list  |  /guild disband");
            Print("/guild who  -  members online right now");
            Print("/guild transfer <player>  |  /guild transfer accept  |  /guild transfer decline");
            Print("/guild rank list | create | delete | perm | rename  -  founder only");
            Print("/guild tagcolor <#RRGGBB|off>  -  founder only");
            Print("/g <text>  -  message your guild (members-only channel)");
            Print("/o <text>  -  message your guild's officers");
            Print("/a <text>  -  message your guild + its allies (game only, never Discord)");
            Print("/guild ally propose|accept|decline|break|list  -  founder only");
        }

        /// <summary>
        /// Single-string payload codec for messages that pass one string.
        /// A null string is written as empty and reads back as <i>empty</i>, NOT null.
        /// </summary>
        internal static byte[] EncodeSingleString(string s)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(s ?? string.Empty);
            return pkg.GetArray();
        }

        internal static bool TryReadSingleString(byte[] bytes, out string value, out string error)
        {
            value = null;
            error = null;
            try
            {
                ZPackage pkg = new ZPackage(bytes ?? new byte[0]);
                // A payload that holds more than one string still parses, and anything after the
                // first string is ignored.
                value = pkg.ReadString();
                return true;
            }
            catch (Exception ex)
            {
                error = "Malformed request.";
                if (Log != null) Log.LogWarning("[Guilds] Payload parse failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>Single-float payload codec for the mobile hall-anchor refresh.</summary>
        internal static byte[] EncodeSingleFloat(float f)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(f);
            return pkg.GetArray();
        }

        internal static bool TryReadSingleFloat(byte[] bytes, out float value, out string error)
        {
            value = 0f;
            error = null;
            try
            {
                ZPackage pkg = new ZPackage(bytes ?? new byte[0]);
                // The float must be written with ZPackage.Write(float) to match this ReadSingle. A
                // double or an int would read back as the wrong value.
                value = pkg.ReadSingle();
                return true;
            }
            catch (Exception ex)
            {
                error = "Malformed request.";
                if (Log != null) Log.LogWarning("[Guilds] Payload parse failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>True on the server (a normal dedicated host OR a listen host). Tolerates a null ZNet instance.</summary>
        internal static bool IsServerAuthority()
        {
            return ZNet.instance != null && ZNet.instance.IsServer();
        }

        private static byte[] EncodeCreatePayload(string name, string tag)
        {
            ZPackage pkg = new ZPackage();
            // Null becomes empty here, so the server's validation reports "cannot be empty" rather
            // than failing to parse.
            pkg.Write(name ?? string.Empty);
            pkg.Write(tag ?? string.Empty);
            return pkg.GetArray();
        }
    }
}
