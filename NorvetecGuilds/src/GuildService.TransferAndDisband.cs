/*
 * Handles guild hall commands, leadership transfer, guild disbanding and guild-based map position
 * sharing, with client command handlers that parse chat arguments and send named requests to the
 * server. Each server handler ignores the request unless it is the authority, resolves the sender
 * and their guild, checks rank or permission, changes the guild, saves it, publishes an event,
 * broadcasts a tag sync and replies with a result message. Leadership transfer runs through the
 * consent service: a proposal is stored as an expiring offer, and the guild changes only when the
 * target accepts and the proposer still holds the founder rank. Disbanding uses the shared
 * PendingDisbands table, keyed by guild id, to require a repeated request inside a time window.
 * ApplyMapSharePatch must run first: it resolves the reflection handles that the SendPlayerList
 * prefix and SendPlayerListTo depend on, and installs the prefix only if all of them resolve.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Norvetec.Core;
using Norvetec.Core.Consent;
using Norvetec.Core.Identity;
using Norvetec.Core.Networking;
using Norvetec.Guilds.Data;
using UnityEngine;

namespace Norvetec.Guilds
{
    public static partial class GuildService
    {
        /// <summary>
        /// Decides whether a world object was built by a guild member. It first maps the object's
        /// creator index through the cross-network user history to a stable id, then falls back to
        /// the creator character id. Any exception while checking counts as not built by a member.
        /// </summary>
        internal static bool ZdoBuiltByMember(ZDO zdo,
            HashSet<string> memberIds, HashSet<long> memberCharIds,
            List<ZNet.CrossNetworkUserInfo> history, bool historyUsable)
        {
            try
            {
                if (historyUsable && history != null)
                {
                    int idx = -1;
                    // -1 means no creator index was stored, and a read that throws is treated the
                    // same way.
                    try { idx = zdo.GetInt(ZDOVars.s_creatorIndex, -1); }
                    catch (Exception) { idx = -1; }
                    // Bounds check on the history list: with 5 entries, indexes 0 to 4 are used,
                    // while 5 or -1 skip straight to the character-id check.
                    if (idx >= 0 && idx < history.Count)
                    {
                        StablePlayerId sid = StablePlayerId.FromPlatformUserId(history[idx].m_id);
                        // A failed match here does not return false; control falls through so the
                        // character id still gets a chance.
                        if (sid.IsValid && memberIds.Contains(sid.Value)) return true;
                    }
                }

                // Character-id fallback: a structure whose creator index is missing or not
                // usable is still matched by its creator's character id. Structures built by
                // non-members are never matched.
                long cid = 0L;
                // Unlike a bad creator index, a failed read of the character id ends the check
                // with false because there is no other route left.
                try { cid = zdo.GetLong(ZDOVars.s_creator, 0L); }
                catch (Exception) { return false; }
                // Zero is the default for a missing creator, so it never matches, even if the
                // member set happened to contain 0.
                return cid != 0L && memberCharIds.Contains(cid);
            }
            catch (Exception) { return false; }
        }

        // ------------------------------------------------------------------
        // Hall set/clear
        // ------------------------------------------------------------------
        // <summary>
        // /guild hall register [radius] | /guild hall clear | /guild hall locate | /guild hall show
        // </summary>
        private static void HandleHall(string[] args)
        {
            // args[2] holds the subcommand, so fewer than three arguments means there is no
            // subcommand to dispatch.
            if (args.Length < 3)
            {
                Print("Usage: /guild hall register <radius>  |  /guild hall clear  |  /guild hall locate  |  /guild hall show");
                return;
            }

            if (string.Equals(args[2], "clear", StringComparison.OrdinalIgnoreCase))
            {
                // The payload is an empty placeholder; the server handler works out the hall from
                // the sender's own guild and never reads it.
                SendToServer("ClearHall", EncodeSingleString(string.Empty), null);
                return;
            }

            if (string.Equals(args[2], "locate", StringComparison.OrdinalIgnoreCase))
            {
                HandleHallLocate(args);
                return;
            }

            // Client-side only: nothing is sent to the server.
            if (string.Equals(args[2], "show", StringComparison.OrdinalIgnoreCase))
            {
                Norvetec.Guilds.UI.HallRing.Toggle();
                return;
            }

            // This branch catches both a bare "register" without a radius and any unknown
            // subcommand, printing the same usage line.
            if (args.Length < 4 || !string.Equals(args[2], "register", StringComparison.OrdinalIgnoreCase))
            {
                Print("Usage: /guild hall register <radius>  |  /guild hall clear  |  /guild hall locate  |  /guild hall show");
                return;
            }

            float radius;
            // Only the text-to-number parse happens here; the parsed value is sent as it is.
            if (!float.TryParse(args[3], out radius))
            {
                Print("Radius must be a number.");
                return;
            }

            SendToServer("RegisterHall", EncodeSingleFloat(radius), null);
        }

        // Server side of the clear request.
        private static void OnClearHall(MessageEnvelope envelope)
        {
            // A non-authoritative instance drops the request without replying.
            if (!IsServerAuthority()) return;

            StablePlayerId actor;
            Guild guild;
            string err;
            // The reply goes to envelope.SenderId because actor may not have been resolved when
            // this check fails.
            if (!TryGetActorAndGuild(envelope, out actor, out guild, out err))
            {
                ReplyResult(envelope.SenderId, "ClearHallResult", false, err, string.Empty);
                return;
            }

            GuildMember member;
            GuildRank rank;
            // Clearing needs the ManageHall permission on the actor's rank; member is kept for the
            // display name in the history entry.
            if (!TryAuthorize(guild, actor, GuildPermission.ManageHall, out member, out rank, out err))
            {
                ReplyResult(actor, "ClearHallResult", false, err, string.Empty);
                return;
            }

            if (string.IsNullOrEmpty(guild.HallLocationId))
            {
                ReplyResult(actor, "ClearHallResult", false, "No hall is registered.", string.Empty);
                return;
            }

            // The id is copied before the guild's pointer is nulled so the warning below can still
            // name it.
            string locId = guild.HallLocationId;

            try { NorvetecCore.Locations.Remove(locId); }
            catch (Exception ex)
            {
                // Already removed out-of-band: repair our pointer instead of refusing forever.
                if (Log != null) Log.LogWarning("[Guilds] Hall record '" + locId + "' already gone while clearing; repairing the pointer: " + ex.Message);
            }

            // The pointer is cleared even when the location was already gone, so the guild cannot
            // stay stuck pointing at a missing record.
            guild.HallLocationId = null;
            AppendHistory(guild, "HallCleared", actor, null, member.DisplayNameCache + " cleared the hall registration.");
            // On a failed save the event, tag sync and success reply are all skipped, and the
            // player is told to retry.
            if (!TrySaveGuild(guild))
            {
                ReplyResult(actor, "ClearHallResult", false, "Server failed to save the guild. Try again.", string.Empty);
                return;
            }

            // The event is published first and the tag sync sent before the success reply, so
            // listeners and clients see the cleared hall by the time the player is told.
            NorvetecCore.Events.Publish(new GuildHallClearedEvent("Guilds", guild.GuildId, actor));
            BroadcastTagSync();
            ReplyResult(actor, "ClearHallResult", true, null, string.Empty);
        }

        // ------------------------------------------------------------------
        // Leadership transfer (founder-led, expiring)
        // ------------------------------------------------------------------
        // <summary>
        // Nothing moves here: this records an expiring offer that the named member must
        // accept before founder status moves. Refusal and expiry both leave the founder
        // untouched.
        // </summary>
        private static void OnProposeTransfer(MessageEnvelope envelope)
        {
            if (!IsServerAuthority()) return;

            StablePlayerId actor;
            Guild guild;
            string err;
            if (!TryGetActorAndGuild(envelope, out actor, out guild, out err))
            {
                ReplyResult(envelope.SenderId, "ProposeTransferResult", false, err, string.Empty);
                return;
            }

            // Founder status is judged by the member's rank id "founder" (case-insensitive), not
            // by the guild's stored founder id.
            GuildMember founder = FindMember(guild, actor.Value);
            if (founder == null || !string.Equals(founder.RankId, "founder", StringComparison.OrdinalIgnoreCase))
            {
                ReplyResult(actor, "ProposeTransferResult", false, "Only the founder can transfer leadership.", string.Empty);
                return;
            }

            string targetName;
            // The payload carries the target member's display name, as sent by HandleTransfer.
            if (!TryReadSingleString(envelope.PayloadBytes, out targetName, out err))
            {
                ReplyResult(actor, "ProposeTransferResult", false, err, string.Empty);
                return;
            }

            GuildMember target = FindMemberByName(guild, targetName);
            if (target == null)
            {
                ReplyResult(actor, "ProposeTransferResult", false, "No member named '" + targetName + "' in this guild.", string.Empty);
                return;
            }

            // Naming yourself is refused here, before any consent offer is created.
            if (target.StablePlayerIdValue == actor.Value)
            {
                ReplyResult(actor, "ProposeTransferResult", false, "You already lead this guild.", string.Empty);
                return;
            }

            // The consent service addresses players by stable id, so the stored string is turned
            // back into one.
            StablePlayerId targetId = StablePlayerId.FromPersistedString(target.StablePlayerIdValue);
            GuildLeadershipPayload payload = new GuildLeadershipPayload
            {
                GuildId = guild.GuildId,
                // Bound to the proposer: if leadership moves before this is accepted the
                // request dies with the regime that made it.
                ProposerIdValue = actor.Value
            };

            try
            {
                // The offer's lifetime comes from the TransferExpiryMinutes setting; if the
                // consent service throws, its message goes straight back to the proposer.
                NorvetecCore.Consent.Propose("GuildLeadership", actor, targetId, payload,
                    TimeSpan.FromMinutes(GuildsPlugin.TransferExpiryMinutes.Value));
            }
            catch (Exception ex)
            {
                ReplyResult(actor, "ProposeTransferResult", false, ex.Message, string.Empty);
                return;
            }

            // The extra reply field carries the target's display name so the proposer's client can
            // say who was asked.
            ReplyResult(actor, "ProposeTransferResult", true, null, target.DisplayNameCache);
            // The four fields are written in the order guild name, tag, founder name, minutes,
            // which is the order OnTransferNotice reads them back.
            PushNotice(targetId, "TransferNotice",
                EncodeInviteNotice(guild.Name, guild.Tag, founder.DisplayNameCache, GuildsPlugin.TransferExpiryMinutes.Value));
            PushHudNotice(targetId, HudTopLeft,
                "Leadership of " + guild.Name + " [" + guild.Tag + "] offered - /guild transfer accept");
        }

        private static void OnTransferNotice(MessageEnvelope envelope)
        {
            // A dedicated server has no local player to print to.
            if (ZNet.instance != null && ZNet.instance.IsDedicated()) return;

            try
            {
                // A null payload becomes an empty buffer, so the first read throws and the
                // fallback message is printed instead.
                ZPackage pkg = new ZPackage(envelope.PayloadBytes ?? new byte[0]);
                string guildName = pkg.ReadString();
                string tag = pkg.ReadString();
                string inviter = pkg.ReadString();
                int minutes = pkg.ReadInt();
                Print(inviter + " offers you leadership of " + guildName + " [" + tag + "]. "
                    + "/guild transfer accept or /guild transfer decline within " + minutes + " min.");
            }
            catch (Exception) { Print("You were offered guild leadership, but the details were unreadable."); }
        }

        // <summary>
        // Server side of accept/decline. The newest pending leadership offer for the sender
        // is answered; on accept the founder becomes an officer and the sender the founder,
        // provided the proposer still leads the guild.
        // </summary>
        private static void OnRespondTransfer(MessageEnvelope envelope, bool accept)
        {
            if (!IsServerAuthority()) return;

            string resultName = accept ? "AcceptTransferResult" : "DeclineTransferResult";
            // The actor comes straight from the envelope with no guild lookup, because the guild
            // to check is named in the offer's payload.
            StablePlayerId actor = envelope.SenderId;
            if (!actor.IsValid)
            {
                ReplyResult(actor, resultName, false, "Unresolvable identity.", string.Empty);
                return;
            }

            // Only leadership offers addressed to this player are kept; offers the player made to
            // others are filtered out.
            List<IConsentRequest> pending = NorvetecCore.Consent.GetPending(actor)
                .Where(r => r.Kind == "GuildLeadership" && r.TargetId.Equals(actor))
                .ToList();
            if (pending.Count == 0)
            {
                ReplyResult(actor, resultName, false, "No pending leadership transfer.", string.Empty);
                return;
            }

            // With several offers the newest by creation time is answered: of offers made 5 and 2
            // minutes ago, the 2-minute one is chosen.
            IConsentRequest request = pending.Count == 1
                ? pending[0]
                : pending.OrderByDescending(r => r.CreatedAtUtc).First();
            // The cast can yield null; that case is handled after the consent response as "guild
            // no longer exists" or "leadership changed".
            GuildLeadershipPayload payload = request.Payload as GuildLeadershipPayload;

            ConsentStatus status;
            try { status = NorvetecCore.Consent.Respond(request.RequestId, actor, accept); }
            catch (Exception ex)
            {
                ReplyResult(actor, resultName, false, ex.Message, string.Empty);
                return;
            }

            // Any status other than Accepted or Declined means the offer could not be answered,
            // and that status is reported by name.
            if (status != ConsentStatus.Accepted && status != ConsentStatus.Declined)
            {
                ReplyResult(actor, resultName, false, "That transfer is no longer available (" + status + ").", string.Empty);
                return;
            }

            // A decline only records the answer with the consent service; the guild is not
            // touched.
            if (!accept)
            {
                ReplyResult(actor, resultName, true, null, string.Empty);
                return;
            }

            // The guild is loaded fresh after accepting, so a guild deleted in the meantime is
            // caught here.
            Guild guild = payload != null ? LoadGuild(payload.GuildId) : null;
            if (guild == null)
            {
                ReplyResult(actor, resultName, false, "That guild no longer exists.", string.Empty);
                return;
            }

            // Acceptance is refused if the responder has left the guild since the offer was made.
            GuildMember newLeader = FindMember(guild, actor.Value);
            if (newLeader == null)
            {
                ReplyResult(actor, resultName, false, "You are no longer in that guild.", string.Empty);
                return;
            }

            GuildMember oldFounder = guild.Members.FirstOrDefault(m =>
                string.Equals(m.RankId, "founder", StringComparison.OrdinalIgnoreCase));
            // The offer counts only while the member holding the founder rank is the same player
            // who proposed it; the consent is already marked accepted even when this refuses.
            if (oldFounder == null || payload == null || oldFounder.StablePlayerIdValue != payload.ProposerIdValue)
            {
                ReplyResult(actor, resultName, false, "Leadership has already changed hands.", string.Empty);
                return;
            }

            // The old founder's id is saved before ranks change so the history entry and event can
            // still refer to them.
            string oldFounderId = oldFounder.StablePlayerIdValue;
            // Ranks are swapped and the guild's founder id is updated alongside them, so both
            // views of who leads agree after the save.
            oldFounder.RankId = "officer";
            newLeader.RankId = "founder";
            guild.FounderStablePlayerIdValue = actor.Value;
            AppendHistory(guild, "LeadershipTransferred", actor, StablePlayerId.FromPersistedString(oldFounderId),
                newLeader.DisplayNameCache + " accepted leadership from " + oldFounder.DisplayNameCache + ".");
            if (!TrySaveGuild(guild))
            {
                ReplyResult(actor, resultName, false, "Server failed to save the guild. Try again.", string.Empty);
                return;
            }

            BroadcastTagSync(); // hall guard rosters follow ranks
            NorvetecCore.Events.Publish(new GuildLeadershipTransferredEvent("Guilds", guild.GuildId,
                StablePlayerId.FromPersistedString(oldFounderId), actor));
            // The success reply carries the guild tag for the new founder's client.
            ReplyResult(actor, resultName, true, null, guild.Tag);
        }

        // <summary>
        // /guild transfer <player> | /guild transfer accept | /guild transfer decline
        // </summary>
        private static void HandleTransfer(string[] args)
        {
            if (args.Length < 3)
            {
                Print("Usage: /guild transfer <player>  |  /guild transfer accept  |  /guild transfer decline");
                return;
            }

            // The keywords are matched before names, so an argument of accept or decline is always
            // read as the keyword.
            if (string.Equals(args[2], "accept", StringComparison.OrdinalIgnoreCase))
            {
                SendToServer("AcceptTransfer", EncodeSingleString(string.Empty), null);
                return;
            }

            if (string.Equals(args[2], "decline", StringComparison.OrdinalIgnoreCase))
            {
                SendToServer("DeclineTransfer", EncodeSingleString(string.Empty), null);
                return;
            }

            // Any other argument is a proposal; only args[2] is sent, so the name is taken as a
            // single word.
            SendToServer("ProposeTransfer", EncodeSingleString(args[2]), null);
        }

        // ------------------------------------------------------------------
        // Disband
        // ------------------------------------------------------------------
        // <summary>
        // Server side of the request. Two-step confirmation: the first request from a member
        // with the Disband permission only asks for a repeat inside 60 seconds; the second
        // actually executes.
        // </summary>
        private static void OnDisbandGuild(MessageEnvelope envelope)
        {
            if (!IsServerAuthority()) return;

            StablePlayerId actor;
            Guild guild;
            string err;
            if (!TryGetActorAndGuild(envelope, out actor, out guild, out err))
            {
                ReplyResult(envelope.SenderId, "DisbandGuildResult", false, err, string.Empty);
                return;
            }

            GuildMember member;
            GuildRank rank;
            if (!TryAuthorize(guild, actor, GuildPermission.Disband, out member, out rank, out err))
            {
                ReplyResult(actor, "DisbandGuildResult", false, err, string.Empty);
                return;
            }

            // One timestamp is used both for sweeping old entries and for recording or checking
            // this request.
            DateTime now = DateTime.UtcNow;

            // Sweep stale pending entries so the table cannot grow unbounded.
            List<string> stale = new List<string>();
            // Entries are collected first and removed afterwards because a dictionary cannot be
            // changed while it is being enumerated.
            foreach (KeyValuePair<string, DateTime> kv in PendingDisbands)
            {
                // An entry older than the window is dropped: with a 60-second window, an entry 75
                // seconds old is swept and one 40 seconds old stays.
                if ((now - kv.Value).TotalSeconds > DisbandConfirmSeconds) stale.Add(kv.Key);
            }
            foreach (string key in stale) PendingDisbands.Remove(key);

            DateTime asked;
            // Confirmation needs an entry for this guild that is still inside the window; the
            // table is keyed by guild, so any member with Disband permission can confirm another
            // member's first request.
            bool confirming = PendingDisbands.TryGetValue(guild.GuildId, out asked)
                && (now - asked).TotalSeconds <= DisbandConfirmSeconds;

            if (!confirming)
            {
                // The first request records its time and replies with success false, so the client
                // prints the warning text as a plain message.
                PendingDisbands[guild.GuildId] = now; // first step: ask only
                ReplyResult(actor, "DisbandGuildResult", false,
                    "This will PERMANENTLY disband '" + guild.Name + "' [" + guild.Tag + "] - members removed, "
                    + guild.Members.Count + " member(s) told, hall claim released. Type /guild disband again within "
                    + DisbandConfirmSeconds + " seconds to confirm.", string.Empty);
                return;
            }

            // The entry is removed before executing, so a later request starts the two steps over.
            PendingDisbands.Remove(guild.GuildId); // second step: execute

            // The name is captured before teardown so the success reply can still carry it.
            string guildName = guild.Name;
            DisbandGuildInternal(guild, actor);
            ReplyResult(actor, "DisbandGuildResult", true, null, guildName);
        }

        private static void OnDisbandGuildResult(MessageEnvelope envelope)
        {
            // A dedicated server has no chat to print the result to.
            if (ZNet.instance != null && ZNet.instance.IsDedicated()) return;

            bool ok;
            string message;
            string guildName;
            // On success the third field is the disbanded guild's name; on failure the message
            // field holds the warning or error text.
            if (!TryReadSimpleResult(envelope.PayloadBytes, out ok, out message, out guildName))
            {
                PrintError("Server reply was unreadable.");
                return;
            }

            if (ok) PrintOk("Guild '" + guildName + "' disbanded.");
            else Print(string.IsNullOrEmpty(message) ? "Disband failed." : message);
        }

        // <summary>
        // Tears a guild down: syncs the roster, dissolves alliances, removes the hall,
        // clears every member's guild, notifies the former members, publishes the event
        // and finally deletes the guild record.
        // </summary>
        internal static void DisbandGuildInternal(Guild guild, StablePlayerId disbandedBy)
        {
            // The roster sync is published first, while the guild's member list is still intact.
            PublishRosterSync(guild, true);

            DissolveAlliances(guild, disbandedBy);

            // Failing to remove the hall is only logged; the teardown continues.
            if (!string.IsNullOrEmpty(guild.HallLocationId))
            {
                try { NorvetecCore.Locations.Remove(guild.HallLocationId); }
                catch (Exception ex)
                {
                    if (Log != null) Log.LogWarning("[Guilds] Could not remove hall for disbanded guild '" + guild.GuildId + "': " + ex.Message);
                }
            }

            // Members are walked over a snapshot list, and each player's guild link is set to
            // null.
            foreach (GuildMember member in guild.Members.ToList())
            {
                NorvetecCore.Players.SetGuild(StablePlayerId.FromPersistedString(member.StablePlayerIdValue), null);
            }

            // Notices are sent after the links are cleared but before deletion, using the member
            // list still held in this object.
            NotifyDisbandSurvivors(guild, disbandedBy);

            NorvetecCore.Events.Publish(new GuildDisbandedEvent("Guilds", guild.GuildId, disbandedBy));

            try { GuildStores.Guilds.Delete(guild.GuildId); }
            catch (Exception ex)
            {
                // Every member reference is already cleared above, so a leftover record
                // is inert rather than harmful.
                if (Log != null) Log.LogError("[Guilds] Failed to delete disbanded guild '" + guild.GuildId + "': " + ex.Message);
            }

            // The tag sync comes after the delete so clients get the roster without this guild.
            BroadcastTagSync();
            if (Log != null) Log.LogInfo("[Guilds] '" + guild.Name + "' [" + guild.Tag + "] disbanded by " + disbandedBy);
        }

        // <summary>
        // Tells every former member except the one who disbanded: members online get a chat
        // and HUD notice, the others get a stored notice delivered at their next character load.
        // </summary>
        internal static void NotifyDisbandSurvivors(Guild guild, StablePlayerId disbandedBy)
        {
            // Falls back to "the founder" when the name cannot be resolved, even if a non-founder
            // with Disband permission did the disbanding.
            string founderName;
            try { founderName = ResolveDisplayName(disbandedBy); }
            catch (Exception) { founderName = "the founder"; }
            if (string.IsNullOrEmpty(founderName)) founderName = "the founder";

            string message = "Guild '" + guild.Name + "' was disbanded by " + founderName
                + ". You are no longer in a guild.";

            HashSet<string> onlineIds;
            try { onlineIds = OnlinePlayerIds(); }
            catch (Exception) { onlineIds = new HashSet<string>(); } // can't tell: assume offline

            foreach (GuildMember member in guild.Members)
            {
                // Blank or null member entries are skipped so one bad record cannot stop the
                // remaining notices.
                if (member == null || string.IsNullOrEmpty(member.StablePlayerIdValue)) continue;
                // The player who disbanded is skipped; their own result reply already tells them.
                if (string.Equals(member.StablePlayerIdValue, disbandedBy.Value, StringComparison.Ordinal)) continue;

                StablePlayerId id = StablePlayerId.FromPersistedString(member.StablePlayerIdValue);
                if (!id.IsValid) continue;

                try
                {
                    // Online members get a chat message and a HUD line now; everyone else gets a
                    // stored notice keyed by their stable id.
                    if (onlineIds.Contains(id.Value))
                    {
                        PushNotice(id, "GuildChatMessage",
                            EncodeChatMessage(guild.Tag, "Notice", string.Empty, message));
                        PushHudNotice(id, HudTopLeft, "Guild '" + guild.Name + "' disbanded");
                    }
                    else
                    {
                        // The stored record keeps names as text because the guild record itself is
                        // deleted afterwards.
                        GuildStores.DisbandNotices.Save(id.Value, new DisbandNotice
                        {
                            SchemaVersion = 1,
                            GuildName = guild.Name,
                            GuildTag = guild.Tag,
                            DisbandedByName = founderName,
                            DisbandedAtUtc = DateTime.UtcNow
                        });
                    }
                }
                catch (Exception ex)
                {
                    // A failure for one member is logged and the loop moves on to the next.
                    if (Log != null) Log.LogWarning("[Guilds] Survivor notice failed for " + id.Value + ": " + ex.Message);
                }
            }
        }

        // <summary>
        // Delivers the stored disband notice to a member who was offline when the guild
        // was disbanded.
        // </summary>
        internal static void DeliverPendingDisbandNotice(StablePlayerId player)
        {
            DisbandNotice notice;
            // A failed load is treated like having no notice, with no log entry.
            try { notice = GuildStores.DisbandNotices.Load(player.Value); }
            catch (Exception) { return; }
            if (notice == null) return;

            // The notice is deleted before it is sent; if the delete fails nothing is sent, so the
            // notice stays stored for the next load instead of being shown twice.
            try { GuildStores.DisbandNotices.Delete(player.Value); }
            catch (Exception ex)
            {
                if (Log != null) Log.LogWarning("[Guilds] Could not clear delivered disband notice for " + player.Value + ": " + ex.Message);
                return;
            }

            // Null stored fields fall back to generic wording so the message still reads
            // correctly.
            PushNotice(player, "GuildChatMessage",
                EncodeChatMessage(notice.GuildTag, "Notice", string.Empty,
                    "Guild '" + (notice.GuildName ?? "your guild") + "' was disbanded by " + (notice.DisbandedByName ?? "the founder")
                    + " while you were away. You are no longer in a guild."));
        }

        private static void HandleDisband(string[] args)
        {
            // Arguments are ignored; the server's two-step confirmation decides whether this call
            // only warns or actually disbands.
            SendToServer("DisbandGuild", EncodeSingleString(string.Empty), null);
        }
        internal static void ApplyMapSharePatch()
        {
            try
            {
                // These members are private on ZNet: GetMethod(...) without BindingFlags is
                // PUBLIC ONLY and would return null for them.
                MethodInfo target = typeof(ZNet).GetMethod("SendPlayerList",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                // The three handles are cached in static fields for the prefix and
                // SendPlayerListTo, which call them on every player-list send.
                _miUpdatePlayerList = typeof(ZNet).GetMethod("UpdatePlayerList",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                _miWritePlayerInfo = typeof(ZNet).GetMethod("WritePlayerInfo",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                _fiPlayers = typeof(ZNet).GetField("m_players",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                // If any handle is missing nothing is patched, so the prefix never runs with a
                // null handle.
                if (target == null || _miUpdatePlayerList == null || _miWritePlayerInfo == null || _fiPlayers == null)
                {
                    if (Log != null) Log.LogWarning("[Guilds] Map-share patch skipped (unresolved: target="
                        + (target != null) + " update=" + (_miUpdatePlayerList != null) + " write=" + (_miWritePlayerInfo != null)
                        + " players=" + (_fiPlayers != null)
                        + "). Vanilla map behavior unchanged. Game may have updated (R-008).");
                    return;
                }

                // A single Harmony instance is created once and reused if this method runs again.
                if (_mapShareHarmony == null) _mapShareHarmony = new Harmony("com.norvetec.guilds.mapshare");

                // The prefix is private and static, so it needs these binding flags to be found.
                MethodInfo prefix = typeof(GuildService).GetMethod("SendPlayerListPrefix", BindingFlags.Static | BindingFlags.NonPublic);
                _mapShareHarmony.Patch(target, prefix: new HarmonyMethod(prefix));
                if (Log != null) Log.LogInfo("[Guilds] Map-share patch applied to ZNet::SendPlayerList.");
            }
            catch (Exception ex)
            {
                if (Log != null) Log.LogWarning("[Guilds] Map-share patch failed - vanilla map behavior: " + ex.Message);
            }
        }

        private static bool MapSharingEnabled()
        {
            // A missing setting or an exception reading it counts as enabled.
            try { return GuildsPlugin.GuildMapSharing == null || GuildsPlugin.GuildMapSharing.Value; }
            catch (Exception) { return true; }
        }
        // <summary>
        // Harmony prefix on ZNet.SendPlayerList: every ready peer gets its own player list in
        // which the hidden positions of same-guild and allied players are revealed. Any
        // failure falls back to the original method.
        // </summary>
        private static bool SendPlayerListPrefix(ZNet __instance)
        {
            try
            {
                // The admin toggle restores vanilla when off.
                if (!MapSharingEnabled()) return true;

                // A Harmony prefix returning true lets the original method run; non-server
                // instances keep vanilla behavior.
                if (__instance == null || !__instance.IsServer()) return true;

                // The list update runs before m_players is read, so the baseline reflects it.
                _miUpdatePlayerList.Invoke(__instance, null);

                List<ZNetPeer> peers;
                try { peers = ZNet.instance.GetConnectedPeers(); }
                catch (Exception) { return true; }

                List<ZNet.PlayerInfo> baseline = _fiPlayers.GetValue(__instance) as List<ZNet.PlayerInfo>;
                // Without peers or a baseline list, the original method is used instead.
                if (peers == null || baseline == null) return true;

                // Maps each resolvable peer to its guild id, or null when it has no guild; peers
                // whose identity fails to resolve get no entry at all.
                Dictionary<ZNetPeer, string> guildByPeer = new Dictionary<ZNetPeer, string>();
                foreach (ZNetPeer p in peers)
                {
                    if (p == null) continue;
                    try
                    {
                        StablePlayerId sid = PeerIdentity.FromPeer(p);
                        if (!sid.IsValid) continue;
                        Guild g = FindGuildContaining(sid);
                        guildByPeer[p] = g != null ? g.GuildId : null;
                    }
                    catch (Exception) { }
                }

                // Alliance data is prepared once before the per-recipient loop that calls
                // AreAllied.
                EnsureAlliances();

                foreach (ZNetPeer recipient in peers)
                {
                    if (recipient == null) continue;
                    try
                    {
                        // Peers that are not ready get no list this round because the original
                        // method will be skipped.
                        if (!recipient.IsReady()) continue;

                        string recipientGuild;
                        // Recipients with no guild, or whose identity did not resolve, get the
                        // baseline list unchanged.
                        if (!guildByPeer.TryGetValue(recipient, out recipientGuild) || string.IsNullOrEmpty(recipientGuild))
                        {
                            SendPlayerListTo(recipient, __instance, baseline); // unfiltered list
                            continue;
                        }

                        // Each guild recipient gets its own copy, so one recipient's revealed
                        // positions do not leak into another's list.
                        List<ZNet.PlayerInfo> filtered = new List<ZNet.PlayerInfo>(baseline);
                        for (int i = 0; i < filtered.Count; i++)
                        {
                            ZNet.PlayerInfo entry = filtered[i];
                            // Entries that are already public need nothing.
                            if (entry.m_publicPosition) continue;

                            ZNetPeer subject = FindPeerForCharacter(peers, entry);
                            // The recipient's own entry, and entries with no matching peer, are
                            // left as they are.
                            if (subject == null || subject == recipient) continue;

                            string subjectGuild;
                            if (!guildByPeer.TryGetValue(subject, out subjectGuild)) continue;

                            // Example: with a recipient in g1, a subject in g1 or in a guild
                            // allied with g1 is revealed, while a guildless subject (null) is not.
                            bool sameGuild = string.Equals(subjectGuild, recipientGuild, StringComparison.Ordinal);
                            bool allied = !string.IsNullOrEmpty(subjectGuild)
                                          && !string.IsNullOrEmpty(recipientGuild) && AreAllied(subjectGuild, recipientGuild);
                            if (!sameGuild && !allied) continue;

                            try
                            {
                                // A subject with no character yet has no position to show.
                                if (subject.m_characterID.IsNone()) continue;

                                // The entry is edited as a local value and written back into the
                                // copied list, so the shared baseline keeps the hidden position.
                                entry.m_publicPosition = true;
                                entry.m_position = subject.m_refPos;
                                filtered[i] = entry;
                            }
                            catch (Exception) { }
                        }
                        SendPlayerListTo(recipient, __instance, filtered);
                    }
                    catch (Exception) { }
                }
                // Returning false skips the original method, since each ready peer has already
                // been sent a list.
                return false;
            }
            catch (Exception)
            {
                return true; // fall back to the original method
            }
        }

        /// <summary>
        /// Linear search for the first peer whose character id matches the list entry; peers
        /// without a character are skipped.
        /// </summary>
        private static ZNetPeer FindPeerForCharacter(List<ZNetPeer> peers, ZNet.PlayerInfo entry)
        {
            foreach (ZNetPeer p in peers)
            {
                if (p == null) continue;
                try
                {
                    if (p.m_characterID.IsNone()) continue;
                    if (p.m_characterID.Equals(entry.m_characterID)) return p;
                }
                catch (Exception) { }
            }
            return null;
        }

        // <summary>
        // Packs the list through ZNet's own writer and sends it on the recipient's own rpc.
        // </summary>
        private static void SendPlayerListTo(ZNetPeer recipient, ZNet zn, List<ZNet.PlayerInfo> list)
        {
            // ZNet's own writer turns the list into the wire package; if it returns null, or the
            // peer has no rpc, nothing is sent.
            ZPackage package = _miWritePlayerInfo.Invoke(zn, new object[] { list }) as ZPackage;
            if (package == null || recipient.m_rpc == null) return;
            recipient.m_rpc.Invoke("PlayerList", package);
        }
    }
}
