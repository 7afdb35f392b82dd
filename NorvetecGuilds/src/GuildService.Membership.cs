/*
 * Runs the guild membership workflow: invites, accepting or declining an invite, leaving, kicking,
 * promoting, demoting, listing pending invites, and removing a banned player. Client-side Handle*
 * methods turn slash-command arguments into a one-string payload and send it to the server.
 * Server-side On* handlers first check IsServerAuthority, then resolve the actor and guild and
 * check permission and rank tier before changing the guild. Each change follows the same order:
 * edit the member list, append history, save, then update the player's guild record, publish an
 * event, sync tags and the roster, and reply. Invites go through the core consent system, which
 * holds pending requests until they expire.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Norvetec.Core;
using Norvetec.Core.Consent;
using Norvetec.Core.Events;
using Norvetec.Core.Identity;
using Norvetec.Core.Networking;
using Norvetec.Guilds.Data;
using UnityEngine;

namespace Norvetec.Guilds
{
    public static partial class GuildService
    {
        /// <summary>
        /// Each request kind is paired with a "*Result" kind. Each handler checks for itself where
        /// it runs: request handlers act only under server authority, and the notice and
        /// list-result handlers return on a dedicated server.
        /// </summary>
        internal static void RegisterMembershipHandlers()
        {
            NorvetecCore.Messages.RegisterHandler("Guilds", "InviteToGuild", OnInviteToGuild);
            // For simple outcomes the lambda passes a fixed success text to
            // HandleSimpleResultReply. Only the invite list has its own result handler.
            NorvetecCore.Messages.RegisterHandler("Guilds", "InviteToGuildResult",
                r => HandleSimpleResultReply(r, "Invitation sent."));
            NorvetecCore.Messages.RegisterHandler("Guilds", "GuildInviteNotice", OnGuildInviteNotice);
            // Accept and decline share one handler, and the bool selects the branch and the result
            // kind.
            NorvetecCore.Messages.RegisterHandler("Guilds", "AcceptInvite", e => OnRespondToInvite(e, true));
            NorvetecCore.Messages.RegisterHandler("Guilds", "AcceptInviteResult",
                r => HandleSimpleResultReply(r, "You joined the guild."));
            NorvetecCore.Messages.RegisterHandler("Guilds", "DeclineInvite", e => OnRespondToInvite(e, false));
            NorvetecCore.Messages.RegisterHandler("Guilds", "DeclineInviteResult",
                r => HandleSimpleResultReply(r, "Invitation declined."));
            NorvetecCore.Messages.RegisterHandler("Guilds", "LeaveGuild", OnLeaveGuild);
            NorvetecCore.Messages.RegisterHandler("Guilds", "LeaveGuildResult",
                r => HandleSimpleResultReply(r, "You left the guild."));
            NorvetecCore.Messages.RegisterHandler("Guilds", "KickMember", OnKickMember);
            NorvetecCore.Messages.RegisterHandler("Guilds", "KickMemberResult",
                r => HandleSimpleResultReply(r, "Member kicked."));
            NorvetecCore.Messages.RegisterHandler("Guilds", "GuildKickNotice", OnGuildKickNotice);
            // Promote and demote share OnChangeRank. The direction moves the target one position
            // up (+1) or down (-1) in the guild's ranks sorted by tier.
            NorvetecCore.Messages.RegisterHandler("Guilds", "PromoteMember", e => OnChangeRank(e, +1));
            NorvetecCore.Messages.RegisterHandler("Guilds", "PromoteMemberResult",
                r => HandleSimpleResultReply(r, "Member promoted."));
            NorvetecCore.Messages.RegisterHandler("Guilds", "DemoteMember", e => OnChangeRank(e, -1));
            NorvetecCore.Messages.RegisterHandler("Guilds", "DemoteMemberResult",
                r => HandleSimpleResultReply(r, "Member demoted."));
            NorvetecCore.Messages.RegisterHandler("Guilds", "InviteList", OnInviteList);
            NorvetecCore.Messages.RegisterHandler("Guilds", "InviteListResult", OnInviteListResult);
        }

        // --------------------------------------------------------------
        // Invite
        // --------------------------------------------------------------

        private static void OnInviteToGuild(MessageEnvelope envelope)
        {
            // Where IsServerAuthority is false the request is dropped and no reply is sent.
            if (!IsServerAuthority()) return;
            if (!TryGetActorAndGuild(envelope, out var actor, out var guild, out var err))
            {
                // The reply goes to the envelope's SenderId because the out values are not relied
                // on when the lookup fails.
                ReplyResult(envelope.SenderId, "InviteToGuildResult", false, err); return;
            }
            // Only permission matters here, so the actor's member and rank outputs are discarded.
            if (!TryAuthorize(guild, actor, GuildPermission.InviteMembers, out _, out _, out err))
            {
                ReplyResult(actor, "InviteToGuildResult", false, err); return;
            }
            // The payload is a single string holding the invitee's name as the client typed it.
            if (!TryReadSingleString(envelope.PayloadBytes, out var targetName, out err))
            {
                ReplyResult(actor, "InviteToGuildResult", false, err); return;
            }

            // Inviting requires an online player.
            StablePlayerId target = ResolveOnlinePlayerByName(targetName);
            // An invalid id means no online player matched the name, so an offline player cannot
            // be invited.
            if (!target.IsValid)
            {
                ReplyResult(actor, "InviteToGuildResult", false,
                            "No online player named '" + targetName + "'."); return;
            }
            if (target == actor)
            {
                ReplyResult(actor, "InviteToGuildResult", false, "You cannot invite yourself."); return;
            }
            // A player may belong to only one guild. Anyone already in a guild is turned away
            // before a consent request exists.
            if (FindGuildContaining(target) != null)
            {
                ReplyResult(actor, "InviteToGuildResult", false,
                            targetName + " is already in a guild."); return;
            }

            // GuildId lets the accept path reload the guild later. GuildTag is what accept and
            // decline filter on, and the name and tag feed the invite list.
            var consentPayload = new GuildInvitePayload
            {
                GuildId   = guild.GuildId,
                GuildName = guild.Name,
                GuildTag  = guild.Tag
            };
            // The expiry comes from the plugin setting in minutes. If Propose throws, its
            // exception message goes back to the inviter as the failure text.
            try
            {
                NorvetecCore.Consent.Propose("GuildInvite", actor, target, consentPayload,
                                              TimeSpan.FromMinutes(GuildsPlugin.InviteExpiryMinutes.Value));
            }
            catch (Exception ex)
            {
                ReplyResult(actor, "InviteToGuildResult", false, ex.Message); return;
            }

            // Tell the inviter right away; the invitee learns via the notice and the HUD.
            ReplyResult(actor, "InviteToGuildResult", true, null, extra: targetName);

            // The notice goes out only after the consent request exists and the inviter has been
            // told it succeeded, so the invitee never sees an invite that failed to register.
            byte[] noticeBody = EncodeInviteNotice(guild.Name, guild.Tag, ResolveDisplayName(actor),
                                                   GuildsPlugin.InviteExpiryMinutes.Value);
            PushNotice(target, "GuildInviteNotice", noticeBody);
            // The HUD line repeats the exact accept command with this guild's tag. That points the
            // invitee at a tag filter when several invites are pending.
            PushHudNotice(target, HudTopLeft,
                          "Guild invite: " + guild.Name + " [" + guild.Tag + "] - /guild accept " + guild.Tag);
        }

        /// <summary>
        /// The field order (three strings, then an int) must match the read order in
        /// OnGuildInviteNotice. Null strings are written as empty strings.
        /// </summary>
        private static byte[] EncodeInviteNotice(string guildName, string guildTag, string inviterName,
                                                 int expiryMinutes)
        {
            var pkg = new ZPackage();
            pkg.Write(guildName   ?? string.Empty);
            pkg.Write(guildTag    ?? string.Empty);
            pkg.Write(inviterName ?? string.Empty);
            pkg.Write(expiryMinutes);
            return pkg.GetArray();
        }

        private static void OnGuildInviteNotice(MessageEnvelope envelope)
        {
            // A dedicated server has no local player to show the message to. Hosts and clients
            // print it.
            if (ZNet.instance != null && ZNet.instance.IsDedicated()) return;
            try
            {
                // A null payload becomes an empty array, and any read failure falls to the catch,
                // which prints a generic message.
                var pkg = new ZPackage(envelope.PayloadBytes ?? new byte[0]);
                string guildName   = pkg.ReadString();
                string guildTag    = pkg.ReadString();
                string inviterName = pkg.ReadString();
                int    expiryMin   = pkg.ReadInt();
                Print(inviterName + " invited you to join " + guildName + " [" + guildTag + "]. "
                      + "/guild accept " + guildTag + " or /guild decline " + guildTag
                      + " within " + expiryMin + " min.");
            }
            catch (Exception)
            {
                Print("You were invited to a guild, but the invite details were unreadable.");
            }
        }

        /// <summary>
        /// The player name is args[2], so fewer than three arguments prints usage and sends
        /// nothing.
        /// </summary>
        private static void HandleInvite(string[] args)
        {
            if (args.Length < 3) { Print("Usage: /guild invite <player>"); return; }
            SendToServer("InviteToGuild", EncodeSingleString(args[2]));
        }

        // --------------------------------------------------------------
        // Accept / Decline (respond to a GuildInvite consent request)
        // --------------------------------------------------------------

        private static void OnRespondToInvite(MessageEnvelope envelope, bool accept)
        {
            // The result kind chosen here tags every reply below, so the client sees the outcome
            // under the verb it sent.
            if (!IsServerAuthority()) return;
            string resultKind = accept ? "AcceptInviteResult" : "DeclineInviteResult";
            StablePlayerId actor = envelope.SenderId;
            // An invalid sender cannot be matched to consent requests, so it is rejected before
            // any lookup.
            if (!actor.IsValid)
            {
                ReplyResult(actor, resultKind, false, "Unresolvable identity."); return;
            }

            // Optional tag filter lets players keep multiple invites alive:
            //   "/guild accept WSD" picks the request whose payload guild tag is WSD.
            // Empty filters return every pending invite for this player; we consume the most
            // recent one and (via the response message) nudge them toward filtering next time.
            TryReadSingleString(envelope.PayloadBytes, out var tagFilter, out _);

            // GetPending can also return requests the actor proposed (the invite list shows them
            // as OUT rows). Keeping only GuildInvite requests whose target is the actor stops a
            // player from answering their own outgoing invite.
            var pending = NorvetecCore.Consent.GetPending(actor)
                                       .Where(r => r.Kind == "GuildInvite"
                                                && r.TargetId.Equals(actor))
                                       .ToList();
            // The tag match ignores case. A request whose payload is not a GuildInvitePayload is
            // dropped once a filter is given.
            if (!string.IsNullOrEmpty(tagFilter))
            {
                pending = pending
                    .Where(r => r.Payload is GuildInvitePayload p
                             && string.Equals(p.GuildTag, tagFilter, StringComparison.OrdinalIgnoreCase))
                    .ToList();
            }
            // The message says whether there was nothing at all or nothing for the given tag.
            if (pending.Count == 0)
            {
                ReplyResult(actor, resultKind, false,
                            string.IsNullOrEmpty(tagFilter)
                                ? "No pending guild invite."
                                : "No pending invite for tag '" + tagFilter + "'.");
                return;
            }

            // Pick the invite to respond to. If multiple match and the player didn't filter,
            // use the most recent and warn them in the response.
            bool warnMultiple = pending.Count > 1 && string.IsNullOrEmpty(tagFilter);
            // The newest request by CreatedAtUtc wins. For example, with invites created five and
            // two minutes ago and no filter, the two-minute one is used and warnMultiple is true.
            var selected = pending.Count == 1
                ? pending[0]
                : pending.OrderByDescending(r => r.CreatedAtUtc).First();
            // inv can be null only without a tag filter, since the filter already needs the
            // payload type. The null case is carried through as "?" or an empty tag.
            var inv = selected.Payload as GuildInvitePayload;

            ConsentStatus status;
            try
            {
                // Respond decides the final status. If it throws, the exception message becomes
                // the failure reply.
                status = NorvetecCore.Consent.Respond(selected.RequestId, actor, accept);
            }
            catch (Exception ex)
            {
                ReplyResult(actor, resultKind, false, ex.Message); return;
            }

            // Any status other than Accepted or Declined means the request could no longer be
            // answered. Its name is included in the reply.
            if (status != ConsentStatus.Accepted && status != ConsentStatus.Declined)
            {
                ReplyResult(actor, resultKind, false, "That invite is no longer available (" + status + ").");
                return;
            }

            // The warning reports how many invites were pending and which tag was used, so the
            // player can filter next time.
            string multiWarn = warnMultiple
                ? "You had " + pending.Count + " pending invites; used the most recent (tag '" + (inv != null ? inv.GuildTag : "?") + "'). "
                : null;

            // A decline changes no guild data. The reply carries the warning and the tag that was
            // declined.
            if (!accept)
            {
                ReplyResult(actor, resultKind, true, multiWarn, inv != null ? inv.GuildTag : string.Empty);
                return;
            }

            // Accepted: the guild may have vanished or the player may have joined another guild meanwhile.
            Guild guild = inv != null ? LoadGuild(inv.GuildId) : null;
            // The guild may have been deleted between the invite and the accept, or the payload
            // may not have had a guild id.
            if (guild == null)
            {
                ReplyResult(actor, resultKind, false, "That guild no longer exists."); return;
            }
            // This repeats the invite-time check, since the player may have joined another guild
            // while the invite was pending.
            if (FindGuildContaining(actor) != null)
            {
                ReplyResult(actor, resultKind, false, "You are already in a guild."); return;
            }

            // New members get the lowest-tier rank. If the guild has no ranks, "member" is used as
            // the rank id.
            GuildRank lowest = guild.Ranks.OrderBy(r => r.Tier).FirstOrDefault();
            string displayName = ResolveDisplayName(actor);
            // The display name is cached on the member record, and later kick and rank messages
            // read it from there.
            guild.Members.Add(new GuildMember
            {
                StablePlayerIdValue = actor.Value,
                RankId              = lowest != null ? lowest.RankId : "member",
                JoinedAtUtc         = DateTime.UtcNow,
                DisplayNameCache    = displayName
            });
            AppendHistory(guild, "MemberJoined", actor, null, displayName + " joined via invite.");
            // Saving comes before the player record, event, and syncs, so those only follow a
            // change that was persisted.
            if (!TrySaveGuild(guild))
            {
                ReplyResult(actor, resultKind, false, "Server failed to save the guild. Try again."); return;
            }
            // Once saved, the player's guild link is set, listeners are notified, and tags and
            // roster are pushed before the success reply.
            NorvetecCore.Players.SetGuild(actor, guild.GuildId);
            NorvetecCore.Events.Publish(new PlayerJoinedGuildEvent("Guilds", guild.GuildId, actor));
            BroadcastTagSync();
            PublishRosterSync(guild);
            ReplyResult(actor, resultKind, true, multiWarn, extra: guild.Tag);
        }

        private static void HandleRespondToInvite(string[] args, bool accept)
        {
            // The tag filter is optional, and it becomes an empty string when the player gives no
            // third argument.
            string tagFilter = args.Length >= 3 ? args[2] : string.Empty;
            SendToServer(accept ? "AcceptInvite" : "DeclineInvite", EncodeSingleString(tagFilter));
        }

        // --------------------------------------------------------------
        // Leave
        // --------------------------------------------------------------

        private static void OnLeaveGuild(MessageEnvelope envelope)
        {
            // Leaving needs no permission, only membership found through TryGetActorAndGuild.
            if (!IsServerAuthority()) return;
            if (!TryGetActorAndGuild(envelope, out var actor, out var guild, out var err))
            {
                ReplyResult(envelope.SenderId, "LeaveGuildResult", false, err); return;
            }
            // The member is looked up by the persisted id value, not by name.
            GuildMember me = FindMember(guild, actor.Value);
            if (me == null)
            {
                ReplyResult(actor, "LeaveGuildResult", false,
                            "You are not a recognised member of this guild."); return;
            }
            // lastMember is true when exactly one member remains, necessarily the actor. That
            // decides between disbanding and removing.
            bool lastMember = guild.Members.Count == 1;
            // A founder may not leave while others remain. A founder who is the sole member falls
            // through to the disband branch.
            if (me.RankId == "founder" && !lastMember)
            {
                ReplyResult(actor, "LeaveGuildResult", false,
                            "As founder you must promote a successor first, or use /guild disband."); return;
            }
            if (lastMember)
            {
                // Disbanding is handled by DisbandGuildInternal, so none of the save and sync
                // steps below run on this path.
                DisbandGuildInternal(guild, actor);
                ReplyResult(actor, "LeaveGuildResult", true, "You were the last member; the guild was disbanded.");
                return;
            }
            guild.Members.Remove(me);
            // A plain leave has no target player, so the default id is recorded.
            AppendHistory(guild, "MemberLeft", actor, default, me.DisplayNameCache + " left the guild.");
            if (!TrySaveGuild(guild))
            {
                ReplyResult(actor, "LeaveGuildResult", false, "Server failed to save the guild. Try again."); return;
            }
            // Passing null clears the player's guild link in the core player record.
            NorvetecCore.Players.SetGuild(actor, null);
            NorvetecCore.Events.Publish(new PlayerLeftGuildEvent("Guilds", guild.GuildId, actor,
                                                                  wasKicked: false));
            // The tag sync and roster sync go out after the event, matching the join path.
            BroadcastTagSync();
            PublishRosterSync(guild);
            ReplyResult(actor, "LeaveGuildResult", true);
        }

        private static void HandleLeave(string[] args)
        {
            // No argument is needed, so an empty string keeps the single-string payload shape the
            // server expects.
            SendToServer("LeaveGuild", EncodeSingleString(string.Empty));
        }

        // --------------------------------------------------------------
        // Kick
        // --------------------------------------------------------------

        private static void OnKickMember(MessageEnvelope envelope)
        {
            if (!IsServerAuthority()) return;
            if (!TryGetActorAndGuild(envelope, out var actor, out var guild, out var err))
            {
                ReplyResult(envelope.SenderId, "KickMemberResult", false, err); return;
            }
            // actorMember supplies the name used in history and notices, and actorRank supplies
            // the tier compared below.
            if (!TryAuthorize(guild, actor, GuildPermission.KickMembers, out var actorMember, out var actorRank, out err))
            {
                ReplyResult(actor, "KickMemberResult", false, err); return;
            }
            if (!TryReadSingleString(envelope.PayloadBytes, out var targetName, out err))
            {
                ReplyResult(actor, "KickMemberResult", false, err); return;
            }
            // The target is found by name among this guild's members only, so offline members can
            // be kicked.
            GuildMember target = FindMemberByName(guild, targetName);
            if (target == null)
            {
                ReplyResult(actor, "KickMemberResult", false,
                            "No member named '" + targetName + "' in this guild."); return;
            }
            // Compares the persisted id string with the actor's id value, so removing yourself is
            // sent to /guild leave.
            if (target.StablePlayerIdValue == actor.Value)
            {
                ReplyResult(actor, "KickMemberResult", false, "Use /guild leave to remove yourself."); return;
            }
            GuildRank targetRank = RankOf(guild, target);
            // The target must be strictly below the actor. For example, with the actor at tier 3,
            // a tier-3 target is refused and a tier-2 target is allowed. A member whose rank
            // cannot be resolved is also refused.
            if (targetRank == null || targetRank.Tier >= actorRank.Tier)
            {
                ReplyResult(actor, "KickMemberResult", false, "You cannot kick someone at or above your own rank."); return;
            }

            guild.Members.Remove(target);
            // History records both the actor and the kicked player as a StablePlayerId rebuilt
            // from the persisted string.
            AppendHistory(guild, "MemberKicked", actor,
                          StablePlayerId.FromPersistedString(target.StablePlayerIdValue),
                          target.DisplayNameCache + " was kicked by " + actorMember.DisplayNameCache + ".");
            if (!TrySaveGuild(guild))
            {
                ReplyResult(actor, "KickMemberResult", false, "Server failed to save the guild. Try again."); return;
            }
            // The target's id is rebuilt from the stored string because the target may be offline
            // and has no envelope.
            StablePlayerId targetId = StablePlayerId.FromPersistedString(target.StablePlayerIdValue);
            NorvetecCore.Players.SetGuild(targetId, null);
            NorvetecCore.Events.Publish(new PlayerLeftGuildEvent("Guilds", guild.GuildId, targetId,
                                                                  wasKicked: true));
            BroadcastTagSync();
            PublishRosterSync(guild);
            // The kicked player is told only after the save and syncs, by a chat notice and a HUD
            // line. The kicker's reply comes last.
            PushNotice(targetId, "GuildKickNotice",
                       EncodeKickNotice(guild.Name, guild.Tag, actorMember.DisplayNameCache));
            PushHudNotice(targetId, HudTopLeft, "Kicked from " + guild.Name + " [" + guild.Tag + "] by " + actorMember.DisplayNameCache);
            ReplyResult(actor, "KickMemberResult", true, extra: target.DisplayNameCache);
        }

        private static void HandleKick(string[] args)
        {
            // As with invite, the member name is args[2].
            if (args.Length < 3) { Print("Usage: /guild kick <player>"); return; }
            SendToServer("KickMember", EncodeSingleString(args[2]));
        }

        // --------------------------------------------------------------
        // Kick / ban outcome notices (target only)
        // --------------------------------------------------------------

        private static byte[] EncodeKickNotice(string guildName, string tag, string actorName)
        {
            // Three strings are written in the order OnGuildKickNotice reads them. Nulls become
            // empty strings.
            var pkg = new ZPackage();
            pkg.Write(guildName ?? string.Empty);
            pkg.Write(tag       ?? string.Empty);
            pkg.Write(actorName ?? string.Empty);
            return pkg.GetArray();
        }

        private static void OnGuildKickNotice(MessageEnvelope envelope)
        {
            // On a dedicated server there is no local player, so nothing is printed.
            if (ZNet.instance != null && ZNet.instance.IsDedicated()) return;
            try
            {
                var pkg = new ZPackage(envelope.PayloadBytes ?? new byte[0]);
                string guildName = pkg.ReadString();
                string guildTag  = pkg.ReadString();
                string actorName = pkg.ReadString();
                // Readable notices go through PrintError. An unreadable payload falls back to a
                // plain Print without names.
                PrintError("You were removed from " + guildName + " [" + guildTag + "] by "
                      + actorName + ".");
            }
            catch (Exception)
            {
                Print("You were removed from your guild.");
            }
        }

        /// <summary>Removes a player from their guild when they are banned.</summary>
        internal static void SubscribeBanCleanup()
        {
            // A failed subscription is logged as a warning (when Log exists) and not rethrown, so
            // startup continues without ban cleanup.
            try
            {
                NorvetecCore.Events.Subscribe<PlayerBannedEvent>(OnPlayerBannedCleanup);
            }
            catch (Exception ex)
            {
                if (Log != null) Log.LogWarning("[Guilds] Ban-cleanup subscription failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Triggered by an event rather than a message, so no reply is sent on any path. It uses
        /// ZNet.IsServer rather than IsServerAuthority.
        /// </summary>
        private static void OnPlayerBannedCleanup(PlayerBannedEvent evt)
        {
            // A null event or invalid id is ignored, as is a banned player with no guild or no
            // member record.
            if (evt == null || !evt.PlayerId.IsValid) return;
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;

            Guild guild = FindGuildContaining(evt.PlayerId);
            if (guild == null) return;
            GuildMember member = FindMember(guild, evt.PlayerId.Value);
            if (member == null) return;

            // Removal and history happen before the count check, so the history entry is written
            // even when the guild is then disbanded.
            guild.Members.Remove(member);
            AppendHistory(guild, "MemberLeft", evt.PlayerId, default,
                          member.DisplayNameCache + " removed (banned)." +
                          (string.IsNullOrEmpty(evt.Reason) ? string.Empty : " " + evt.Reason));

            // If the banned player was the only member, disband rather than orphan the guild.
            if (guild.Members.Count == 0)
            {
                // A guild left with no members is disbanded, and the steps below are skipped.
                DisbandGuildInternal(guild, evt.PlayerId);
                return;
            }
            // There is no one to reply to, so a failed save ends the cleanup silently.
            if (!TrySaveGuild(guild)) return;
            NorvetecCore.Players.SetGuild(evt.PlayerId, null);
            // The ban is published as a kick (wasKicked: true), unlike a voluntary leave.
            NorvetecCore.Events.Publish(new PlayerLeftGuildEvent("Guilds", guild.GuildId, evt.PlayerId,
                                                                  wasKicked: true));
            BroadcastTagSync();
            PublishRosterSync(guild);
        }

        // --------------------------------------------------------------
        // Promote / Demote
        // --------------------------------------------------------------

        private static void OnChangeRank(MessageEnvelope envelope, int direction)
        {
            if (!IsServerAuthority()) return;
            // A positive direction means promote, and anything else means demote.
            string resultKind = direction > 0 ? "PromoteMemberResult" : "DemoteMemberResult";
            if (!TryGetActorAndGuild(envelope, out var actor, out var guild, out var err))
            {
                ReplyResult(envelope.SenderId, resultKind, false, err); return;
            }
            if (!TryAuthorize(guild, actor, GuildPermission.PromoteDemote, out var actorMember, out var actorRank, out err))
            {
                ReplyResult(actor, resultKind, false, err); return;
            }
            if (!TryReadSingleString(envelope.PayloadBytes, out var targetName, out err))
            {
                ReplyResult(actor, resultKind, false, err); return;
            }
            GuildMember target = FindMemberByName(guild, targetName);
            if (target == null)
            {
                ReplyResult(actor, resultKind, false, "No member named '" + targetName + "' in this guild."); return;
            }
            // Changing your own rank is refused outright, before the tier checks.
            if (target.StablePlayerIdValue == actor.Value)
            {
                ReplyResult(actor, resultKind, false, "You cannot change your own rank."); return;
            }
            GuildRank targetRank = RankOf(guild, target);
            // This uses the same strict tier rule as kick: only members below the actor can be
            // moved.
            if (targetRank == null || targetRank.Tier >= actorRank.Tier)
            {
                ReplyResult(actor, resultKind, false,
                            "You cannot change the rank of someone at or above your own rank.");
                return;
            }
            // Ranks are sorted by ascending tier, so index + direction is the neighbouring rank.
            // For example, with tiers [0,1,2,3] and the target at tier 1 (index 1), promote gives
            // index 2, which is tier 2.
            var ordered = guild.Ranks.OrderBy(r => r.Tier).ToList();
            int currentIndex = ordered.FindIndex(r => r.RankId == targetRank.RankId);
            int newIndex = currentIndex + direction;
            // Out of range means promoting past the top rank or demoting below the bottom one.
            if (newIndex < 0 || newIndex >= ordered.Count)
            {
                ReplyResult(actor, resultKind, false,
                            direction > 0 ? "They are already at the highest rank you can assign."
                                          : "They are already at the lowest rank.");
                return;
            }
            // The new rank must also stay below the actor. In the example, an actor at tier 2
            // cannot lift a tier-1 member to tier 2.
            GuildRank newRank = ordered[newIndex];
            // Guard: cannot promote someone to your own rank or above.
            if (newRank.Tier >= actorRank.Tier)
            {
                ReplyResult(actor, resultKind, false,
                            "You cannot promote someone to your own rank or above.");
                return;
            }

            // The old rank id is kept for the published event after RankId is overwritten.
            string oldRankId = target.RankId;
            target.RankId = newRank.RankId;
            AppendHistory(guild, "RankChanged", actor,
                          StablePlayerId.FromPersistedString(target.StablePlayerIdValue),
                          target.DisplayNameCache + ": " + targetRank.Name + " -> " + newRank.Name +
                          " (by " + actorMember.DisplayNameCache + ").");
            // A failed save leaves the rank already changed on the in-memory member, and the reply
            // reports the failure.
            if (!TrySaveGuild(guild))
            {
                ReplyResult(actor, resultKind, false, "Server failed to save the guild. Try again."); return;
            }
            // Unlike join, leave and kick, a rank change sends no roster sync; the tag sync goes
            // out, as hall guard rosters follow ranks.
            BroadcastTagSync();
            // The event carries the old and new rank ids and the actor who made the change.
            NorvetecCore.Events.Publish(new PlayerRankChangedEvent("Guilds", guild.GuildId,
                                                                    StablePlayerId.FromPersistedString(target.StablePlayerIdValue),
                                                                    oldRankId, newRank.RankId, actor));
            // The reply's extra text names the member and their new rank.
            ReplyResult(actor, resultKind, true, extra: target.DisplayNameCache + " -> " + newRank.Name);
        }

        private static void HandlePromote(string[] args)
        {
            // Promote and demote take the member name from args[2] and differ only in the message
            // kind.
            if (args.Length < 3) { Print("Usage: /guild promote <player>"); return; }
            SendToServer("PromoteMember", EncodeSingleString(args[2]));
        }

        private static void HandleDemote(string[] args)
        {
            if (args.Length < 3) { Print("Usage: /guild demote <player>"); return; }
            SendToServer("DemoteMember", EncodeSingleString(args[2]));
        }

        // --------------------------------------------------------------
        // Pending invites
        // --------------------------------------------------------------

        private static void OnInviteList(MessageEnvelope envelope)
        {
            // The list covers both directions: invites the sender received and invites they
            // proposed.
            if (!IsServerAuthority()) return;
            var actor = envelope.SenderId;
            // An invalid sender gets no reply at all.
            if (!actor.IsValid) return;

            var rows   = new List<string>();
            try
            {
                foreach (var req in NorvetecCore.Consent.GetPending(actor))
                {
                    // Null entries and non-guild consent requests are skipped.
                    if (req == null || req.Kind != "GuildInvite") continue;
                    var inv = req.Payload as GuildInvitePayload;
                    string gtag = inv != null ? ((inv.GuildName ?? "?") + " [" + (inv.GuildTag ?? "?") + "]")
                                              : "(unknown guild)";
                    TimeSpan left = req.ExpiresAtUtc - DateTime.UtcNow;
                    // The int cast drops the fraction and Math.Max clamps overdue requests to 0.
                    // For example, 4.7 minutes shows as 4 and -0.5 shows as 0.
                    int minLeft = Math.Max(0, (int)left.TotalMinutes);
                    // If the sender is the target, the invite is incoming and the proposer is
                    // named. Otherwise the sender proposed it and the invitee is named.
                    if (req.TargetId == actor)
                    {
                        string inviter = ResolveDisplayName(req.ProposerId);
                        rows.Add("IN: " + gtag + " from " + (string.IsNullOrEmpty(inviter) ? "?" : inviter)
                                 + " (" + minLeft + " min left)");
                    }
                    else
                    {
                        string invitee = ResolveDisplayName(req.TargetId);
                        rows.Add("OUT: " + (string.IsNullOrEmpty(invitee) ? "?" : invitee) + " -> "
                                 + gtag + " (" + minLeft + " min left)");
                    }
                }
            }
            catch (Exception ex)
            {
                // On failure the rows gathered so far are still sent, after the warning is logged.
                if (Log != null) Log.LogWarning("[Guilds] Invite list failed: " + ex.Message);
            }
            // The "OK" header always comes first, so a reply of exactly one row means the list is
            // empty.
            rows.Insert(0, "OK");
            PushNotice(actor, "InviteListResult", EncodeStringList(rows.ToArray()));
        }

        private static void OnInviteListResult(MessageEnvelope envelope)
        {
            if (ZNet.instance != null && ZNet.instance.IsDedicated()) return;
            try
            {
                // A payload that cannot be read as a string list is dropped without any message.
                if (!TryReadStringList(envelope.PayloadBytes, out var rows)) return;
                if (rows.Count == 0) return;
                // A single row is just the header, meaning no pending invites.
                if (rows.Count == 1)
                {
                    Print("No pending invites.");
                    return;
                }
                Print("=== Pending invites ===");
                // The loop starts at 1 to skip the "OK" header.
                for (int i = 1; i < rows.Count; i++) Print(rows[i]);
            }
            catch (Exception)
            {
                Print("Invite list reply was unreadable.");
            }
        }

        private static void HandleInvites(string[] args)
        {
            // The empty-string payload keeps the request in the same single-string shape as the
            // other commands.
            SendToServer("InviteList", EncodeSingleString(string.Empty));
        }

        /// <summary>
        /// The guild info and guild list queries use the same request/result pairing: server-side
        /// request handlers and client-side result handlers.
        /// </summary>
        internal static void RegisterQueryHandlers()
        {
            NorvetecCore.Messages.RegisterHandler("Guilds", "RequestGuildInfo", OnRequestGuildInfo);
            NorvetecCore.Messages.RegisterHandler("Guilds", "RequestGuildInfoResult", OnGuildInfoResult);
            NorvetecCore.Messages.RegisterHandler("Guilds", "RequestGuildList", OnRequestGuildList);
            NorvetecCore.Messages.RegisterHandler("Guilds", "RequestGuildListResult", OnGuildListResult);
        }
    }
}
