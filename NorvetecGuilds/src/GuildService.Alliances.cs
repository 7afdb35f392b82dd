/*
 * Runs guild alliances on the server and forwards the matching client commands: proposing,
 * accepting or declining, listing and breaking two-guild pacts, plus the alliance chat channel.
 * Pacts live in the alliance store and are mirrored into the in-memory _alliances dictionary,
 * which EnsureAlliances fills once on first use and which every lookup here reads. A proposal
 * becomes a consent request addressed to the target guild's founder, and accepting it writes the
 * alliance row. Breaking a pact takes two commands within the confirmation window, and disbanding
 * a guild removes all of its rows. Server handlers return at once unless IsServerAuthority holds,
 * and every outcome goes back to the sender as a named result message.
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

// Guild-to-guild alliances: pairwise pacts and alliance-wide chat (/a).
//
// Decisions:
//   • Pacts are PAIRWISE, never transitive: a pact between X and Y links
//     exactly X and Y — never X↔(Y's allies) and never Y↔(X's allies).
//     Every check below is literally "is the other guild one of MY guild's
//     alliance partners?". There is deliberately NO transitive lookup
//     anywhere in this file.
//   • The per-guild cap of 2 is enforced at propose time and re-checked on
//     accept.
//   • The founder's offer is stored as a consent request of kind
//     "AllianceOffer" (payload: proposer guild id).
//   • Alliance /a chat fans out over the members of the sender's guild and
//     every partner guild.
//   • 24-hour offers, break confirmation within a 60s window.
namespace Norvetec.Guilds
{
    public static partial class GuildService
    {
        /// <summary>
        /// Pact limit per guild. It is checked against the proposer and the target when an offer is
        /// made, and again when it is accepted.
        /// </summary>
        internal const int MaxAlliancesPerGuild = 2;
        /// <summary>
        /// Lifetime of an alliance offer, passed to the consent request as a TimeSpan and quoted in
        /// the notice sent to the target founder.
        /// </summary>
        internal const int AllianceOfferHours = 24;
        /// <summary>
        /// Longest gap allowed between the first and the second break command. A second command any
        /// later arms the break again instead of confirming it.
        /// </summary>
        internal const int AllianceBreakConfirmSeconds = 60;

        // Set on the first load attempt; a failed load is not retried until restart.
        private static bool _alliancesLoaded;

        internal static MotdBuffer MotdBufferInstance;
        private static Harmony _chestGuardHarmony;

        public const int MaxNameLength = 32;
        public const int MaxTagLength = 6;
        public const string CommandHelpText = "/guild create|invite|accept|decline|leave|kick|promote|demote|info|list|who|transfer|charter|announce|hall|disband - see /guild help";

        /// <summary>
        /// Screen-position codes for PushHudNotice. Every alliance notice in this file uses
        /// HudTopLeft.
        /// </summary>
        internal const int HudTopLeft = 1;
        internal const int HudCenter = 2;

        private static Minimap.PinData _hallPin;

        private static List<string> _serverPiecePrefabNames;
        private static bool _serverPiecePrefabNamesAttempted;

        internal const int DisbandConfirmSeconds = 60;

        private static Harmony _mapShareHarmony;

        private static MethodInfo _miUpdatePlayerList;
        private static MethodInfo _miWritePlayerInfo;
        private static FieldInfo _fiPlayers;

        private const int MaxTagSyncEntries = 512;

        private static Harmony _chatTagHarmony;

        /// <summary>
        /// Binds each message name on the "Guilds" channel to its handler. Request names
        /// (ProposeAlliance, AcceptAlliance, ...) run on the server. "...Result" names are replies
        /// that HandleSimpleResultReply turns into the fixed success text shown beside them.
        /// </summary>
        internal static void RegisterAllianceHandlers()
        {
            NorvetecCore.Messages.RegisterHandler("Guilds", "ProposeAlliance", OnProposeAlliance);
            NorvetecCore.Messages.RegisterHandler("Guilds", "ProposeAllianceResult", r => HandleSimpleResultReply(r, "Alliance offered."));
            // Accept and decline share one handler, and the bool picks both the branch taken and
            // the reply message name.
            NorvetecCore.Messages.RegisterHandler("Guilds", "AcceptAlliance", e => OnRespondToAlliance(e, true));
            NorvetecCore.Messages.RegisterHandler("Guilds", "DeclineAlliance", e => OnRespondToAlliance(e, false));
            NorvetecCore.Messages.RegisterHandler("Guilds", "AcceptAllianceResult", r => HandleSimpleResultReply(r, "Alliance formed."));
            NorvetecCore.Messages.RegisterHandler("Guilds", "DeclineAllianceResult", r => HandleSimpleResultReply(r, "Offer declined."));
            NorvetecCore.Messages.RegisterHandler("Guilds", "BreakAlliance", OnBreakAlliance);
            NorvetecCore.Messages.RegisterHandler("Guilds", "BreakAllianceResult", r => HandleSimpleResultReply(r, "Alliance broken."));
            NorvetecCore.Messages.RegisterHandler("Guilds", "AllianceList", OnAllianceList);
            NorvetecCore.Messages.RegisterHandler("Guilds", "AllianceListResult", OnAllianceListResult);
            NorvetecCore.Messages.RegisterHandler("Guilds", "AllianceChat", OnAllianceChat);
            NorvetecCore.Messages.RegisterHandler("Guilds", "AllianceChatResult", OnChatResult);
            NorvetecCore.Messages.RegisterHandler("Guilds", "AllianceChatMessage", OnChannelMessage);
        }

        // Order-independent key for a pair of guilds.
        internal static string AllianceIdFor(string a, string b)
        {
            if (string.CompareOrdinal(a, b) <= 0)
            {
                return a + ":" + b;
            }

            return b + ":" + a;
        }

        /// <summary>
        /// Copies every stored alliance row into _alliances once per process. Callers run this
        /// before any lookup, so the first query pays the load cost and later queries read only
        /// memory.
        /// </summary>
        internal static void EnsureAlliances()
        {
            if (_alliancesLoaded)
            {
                return;
            }

            // The flag is set before loading, so a recursive or repeated call during the load
            // returns at once instead of loading twice.
            _alliancesLoaded = true;
            try
            {
                foreach (string key in GuildStores.Alliances.ListKeys(string.Empty))
                {
                    try
                    {
                        Alliance row = GuildStores.Alliances.Load(key);
                        // Rows that lack the pair key or either guild id are left out of the
                        // mirror, so every cached row has both ends to resolve.
                        if (row != null && !string.IsNullOrEmpty(row.AllianceId) &&
                            !string.IsNullOrEmpty(row.GuildAId) && !string.IsNullOrEmpty(row.GuildBId))
                        {
                            _alliances[row.AllianceId] = row;
                        }
                    }
                    catch (Exception)
                    {
                        // Best-effort per row; one corrupt file must not block the lot.
                    }
                }
            }
            catch (Exception ex)
            {
                Log?.LogWarning("[Guilds] Alliance mirror load failed (pacts inert until restart): " + ex.Message);
            }
        }

        /// <summary>
        /// Answers by a single dictionary lookup on the pair key, so it sees only direct pacts.
        /// Empty ids and a guild compared with itself give false without touching the store.
        /// </summary>
        internal static bool AreAllied(string guildA, string guildB)
        {
            if (string.IsNullOrEmpty(guildA) || string.IsNullOrEmpty(guildB))
            {
                return false;
            }

            if (string.Equals(guildA, guildB, StringComparison.Ordinal))
            {
                return false;
            }

            try
            {
                EnsureAlliances();
                return _alliances.ContainsKey(AllianceIdFor(guildA, guildB));
            }
            catch (Exception)
            {
                // A read failure degrades to "not allied".
                return false;
            }
        }

        // Every alliance row a guild is party to.
        internal static List<Alliance> AlliancesOf(string guildId)
        {
            List<Alliance> result = new();
            if (string.IsNullOrEmpty(guildId))
            {
                return result;
            }

            try
            {
                EnsureAlliances();
                foreach (Alliance a in _alliances.Values)
                {
                    if (a == null)
                    {
                        continue;
                    }

                    if (string.Equals(a.GuildAId, guildId, StringComparison.Ordinal) ||
                        string.Equals(a.GuildBId, guildId, StringComparison.Ordinal))
                    {
                        result.Add(a);
                    }
                }
            }
            catch (Exception)
            {
            }

            return result;
        }

        // The partner of `guildId` in a pairwise alliance, or null if `guildId` is
        // not one of the alliance's two ends.
        internal static string AlliedGuildId(Alliance a, string guildId)
        {
            if (a == null)
            {
                return null;
            }

            if (string.Equals(a.GuildAId, guildId, StringComparison.Ordinal))
            {
                return a.GuildBId;
            }

            if (string.Equals(a.GuildBId, guildId, StringComparison.Ordinal))
            {
                return a.GuildAId;
            }

            return null;
        }

        // All-guilds scan matching guild name or tag.
        private static Guild FindGuildByName(string query)
        {
            if (string.IsNullOrEmpty(query))
            {
                return null;
            }

            return AllGuilds().FirstOrDefault(g =>
                string.Equals(g.Name, query, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(g.Tag, query, StringComparison.OrdinalIgnoreCase));
        }

        // --- Propose -------------------------------------------------------------

        private static void OnProposeAlliance(MessageEnvelope envelope)
        {
            if (!IsServerAuthority())
            {
                return;
            }

            if (!TryGetActorAndGuild(envelope, out StablePlayerId actor, out Guild guild, out string guildError))
            {
                ReplyResult(envelope.SenderId, "ProposeAllianceResult", false, guildError, string.Empty);
                return;
            }

            // Only the founder proposes.
            if (!IsFounderOf(guild, actor))
            {
                ReplyResult(actor, "ProposeAllianceResult", false, "Only the founder can propose alliances.", string.Empty);
                return;
            }

            if (!TryReadSingleString(envelope.PayloadBytes, out string nameOrTag, out string decodeError))
            {
                ReplyResult(actor, "ProposeAllianceResult", false, decodeError, string.Empty);
                return;
            }

            // Surrounding whitespace is trimmed before lookup, but the error text quotes the name
            // exactly as it was sent.
            Guild target = FindGuildByName((nameOrTag ?? string.Empty).Trim());
            if (target == null)
            {
                ReplyResult(actor, "ProposeAllianceResult", false, "No guild named '" + nameOrTag + "'.", string.Empty);
                return;
            }

            if (string.Equals(target.GuildId, guild.GuildId, StringComparison.Ordinal))
            {
                ReplyResult(actor, "ProposeAllianceResult", false, "You cannot ally with your own guild.", string.Empty);
                return;
            }

            if (AreAllied(guild.GuildId, target.GuildId))
            {
                ReplyResult(actor, "ProposeAllianceResult", false, "You are already allied with " + target.Name + ".", string.Empty);
                return;
            }

            // The 2-pact cap is enforced HERE, for both sides.
            if (AlliancesOf(guild.GuildId).Count >= MaxAlliancesPerGuild)
            {
                ReplyResult(actor, "ProposeAllianceResult", false,
                    "Your guild already has " + MaxAlliancesPerGuild + " alliances (the cap). Break one first.", string.Empty);
                return;
            }

            if (AlliancesOf(target.GuildId).Count >= MaxAlliancesPerGuild)
            {
                ReplyResult(actor, "ProposeAllianceResult", false,
                    target.Name + " already has " + MaxAlliancesPerGuild + " alliances.", string.Empty);
                return;
            }

            // The offer is addressed to the target's founder by stable id, so a guild whose stored
            // founder id does not parse cannot receive offers.
            StablePlayerId founder = StablePlayerId.FromPersistedString(target.FounderStablePlayerIdValue);
            if (!founder.IsValid)
            {
                ReplyResult(actor, "ProposeAllianceResult", false, "That guild has no resolvable founder.", string.Empty);
                return;
            }

            try
            {
                // Files the offer with the consent service. The target is the founder, and the
                // payload carries only the proposer's guild id, which the responder resolves again
                // when answering. A throw here, for example from the consent layer refusing the
                // request, is passed back to the sender as the error text.
                NorvetecCore.Consent.Propose(
                    "AllianceOffer",
                    actor,
                    founder,
                    new AllianceOfferPayload { ProposerGuildId = guild.GuildId },
                    TimeSpan.FromHours(AllianceOfferHours));
            }
            catch (Exception ex)
            {
                ReplyResult(actor, "ProposeAllianceResult", false, ex.Message, string.Empty);
                return;
            }

            // The success reply carries the target's name. The notices below reach the founder
            // through PushNotice and PushHudNotice, and this code does not check whether the
            // founder is online.
            ReplyResult(actor, "ProposeAllianceResult", true, null, target.Name);

            // Heads-up to the target guild's founder.
            PushNotice(founder, "GuildChatMessage",
                EncodeChatMessage(target.Tag, "Notice", string.Empty,
                    guild.Name + " [" + guild.Tag + "] offers an alliance. /guild ally accept " +
                    guild.Tag + " or /guild ally decline " + guild.Tag + " (expires in " +
                    AllianceOfferHours + "h)."));
            PushHudNotice(founder, HudTopLeft, "Alliance offer from " + guild.Name);
        }

        // --- Accept / Decline ----------------------------------------------------

        private static void OnRespondToAlliance(MessageEnvelope envelope, bool accept)
        {
            if (!IsServerAuthority())
            {
                return;
            }

            string replyType = accept ? "AcceptAllianceResult" : "DeclineAllianceResult";

            if (!TryGetActorAndGuild(envelope, out StablePlayerId actor, out Guild guild, out string guildError))
            {
                ReplyResult(envelope.SenderId, replyType, false, guildError, string.Empty);
                return;
            }

            if (!IsFounderOf(guild, actor))
            {
                ReplyResult(actor, replyType, false, "Only the founder can answer alliance offers.", string.Empty);
                return;
            }

            if (!TryReadSingleString(envelope.PayloadBytes, out string tagFilter, out string decodeError))
            {
                ReplyResult(actor, replyType, false, decodeError, string.Empty);
                return;
            }

            // An empty filter, from "/guild ally accept" with no tag, means "any pending offer".
            tagFilter = (tagFilter ?? string.Empty).Trim();

            // Pending alliance offers addressed to this founder; when several are
            // pending and no tag disambiguates, answer the newest and say so.
            List<IConsentRequest> pending;
            try
            {
                // Keeps only alliance offers whose target is this founder. Other kinds of consent
                // request pending for the same player are ignored.
                pending = NorvetecCore.Consent.GetPending(actor)
                    .Where(r => r != null && r.Kind == "AllianceOffer" && r.TargetId.Equals(actor))
                    .ToList();
            }
            catch (Exception ex)
            {
                ReplyResult(actor, replyType, false, ex.Message, string.Empty);
                return;
            }

            if (!string.IsNullOrEmpty(tagFilter))
            {
                // Match against the proposer guild's current tag or name; an
                // unresolvable proposer simply doesn't match.
                pending = pending.Where(r =>
                {
                    AllianceOfferPayload p = r.Payload as AllianceOfferPayload;
                    if (p == null)
                    {
                        return false;
                    }

                    Guild proposer = LoadGuild(p.ProposerGuildId);
                    return proposer != null &&
                           (string.Equals(proposer.Tag, tagFilter, StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(proposer.Name, tagFilter, StringComparison.OrdinalIgnoreCase));
                }).ToList();
            }

            if (pending.Count == 0)
            {
                ReplyResult(actor, replyType, false,
                    string.IsNullOrEmpty(tagFilter) ? "No pending alliance offers." : "No pending offer from '" + tagFilter + "'.",
                    string.Empty);
                return;
            }

            // The note about several offers appears only when no filter was given. If a filter
            // still leaves several offers, the newest is taken without any note. Example: three
            // pending offers and no tag give several = true, the one with the latest CreatedAtUtc
            // is answered, and the reply starts "You had 3 pending offers; used the most recent."
            bool several = pending.Count > 1 && string.IsNullOrEmpty(tagFilter);
            IConsentRequest request = pending.Count == 1
                ? pending[0]
                : pending.OrderByDescending(r => r.CreatedAtUtc).First();

            AllianceOfferPayload payload = request.Payload as AllianceOfferPayload;

            ConsentStatus status;
            try
            {
                // Respond settles the consent request before the accept-side rechecks run. Any
                // status other than Accepted or Declined, such as an expired offer, is reported
                // with the status name and nothing else happens.
                status = NorvetecCore.Consent.Respond(request.RequestId, actor, accept);
            }
            catch (Exception ex)
            {
                ReplyResult(actor, replyType, false, ex.Message, string.Empty);
                return;
            }

            if (status != ConsentStatus.Accepted && status != ConsentStatus.Declined)
            {
                ReplyResult(actor, replyType, false,
                    "That offer is no longer available (" + status + ").", string.Empty);
                return;
            }

            // A proposer that can no longer be loaded still lets a decline succeed, labelled "that
            // guild". On accept, it stops the pact from forming.
            Guild proposerGuild = payload != null ? LoadGuild(payload.ProposerGuildId) : null;
            string proposerLabel = proposerGuild != null ? proposerGuild.Name + " [" + proposerGuild.Tag + "]" : "that guild";
            string ackPrefix = several
                ? "You had " + pending.Count + " pending offers; used the most recent. "
                : null;

            // A decline tells only the proposer's founder, when that id is valid. The decliner
            // gets a success reply with the optional prefix about several offers.
            if (!accept)
            {
                if (proposerGuild != null)
                {
                    StablePlayerId proposerFounder = StablePlayerId.FromPersistedString(proposerGuild.FounderStablePlayerIdValue);
                    if (proposerFounder.IsValid)
                    {
                        PushNotice(proposerFounder, "GuildChatMessage",
                            EncodeChatMessage(proposerGuild.Tag, "Notice", string.Empty,
                                guild.Name + " declined your alliance offer."));
                    }
                }

                ReplyResult(actor, replyType, true, ackPrefix, proposerLabel);
                return;
            }

            // Accept: re-check that the proposer still exists, that no pact
            // exists yet and that neither side has reached the cap meanwhile.
            if (proposerGuild == null)
            {
                ReplyResult(actor, replyType, false, "That guild no longer exists.", string.Empty);
                return;
            }

            if (AreAllied(guild.GuildId, proposerGuild.GuildId))
            {
                ReplyResult(actor, replyType, false, "You are already allied with " + proposerGuild.Name + ".", string.Empty);
                return;
            }

            // Either side may have reached the cap while the offer was pending, for example by
            // accepting another offer, so the counts are taken again here.
            if (AlliancesOf(guild.GuildId).Count >= MaxAlliancesPerGuild ||
                AlliancesOf(proposerGuild.GuildId).Count >= MaxAlliancesPerGuild)
            {
                ReplyResult(actor, replyType, false,
                    "One side is now at the alliance cap.", string.Empty);
                return;
            }

            // The accepting guild is stored as side A and the proposer as side B. The key comes
            // from AllianceIdFor, so it does not depend on which side is A.
            Alliance newAlliance = new()
            {
                SchemaVersion = 1,
                AllianceId = AllianceIdFor(guild.GuildId, proposerGuild.GuildId),
                GuildAId = guild.GuildId,
                GuildBId = proposerGuild.GuildId,
                EstablishedAtUtc = DateTime.UtcNow,
                EstablishedByValue = actor.Value
            };

            try
            {
                // The row is saved before the mirror is updated, so a failed save leaves the
                // in-memory state unchanged and the founder can try again.
                GuildStores.Alliances.Save(newAlliance.AllianceId, newAlliance);
            }
            catch (Exception ex)
            {
                ReplyResult(actor, replyType, false, "Server failed to save the alliance. Try again. (" + ex.Message + ")", string.Empty);
                return;
            }

            // Runs the one-time load first, so the mirror also holds every stored row and a later
            // first call cannot skip loading them.
            EnsureAlliances();
            _alliances[newAlliance.AllianceId] = newAlliance;

            // Both history entries record the accepting founder as the actor.
            AppendHistory(guild, "AllianceFormed", actor, null, "Allied with " + proposerGuild.Name + " [" + proposerGuild.Tag + "].");
            AppendHistory(proposerGuild, "AllianceFormed", actor, null, "Allied with " + guild.Name + " [" + guild.Tag + "].");

            TrySaveGuild(guild);
            TrySaveGuild(proposerGuild);

            NotifyAllianceBoth(guild, proposerGuild,
                "Alliance formed: " + guild.Name + " [" + guild.Tag + "] and " + proposerGuild.Name +
                " [" + proposerGuild.Tag + "]. Shared map, /a channel, friendly halls. Pacts are pairwise - " +
                "no transitive alliances.",
                "Alliance formed");

            ReplyResult(actor, replyType, true, ackPrefix, proposerLabel);
        }

        // Best-effort heads-up (chat + HUD) to every ONLINE member of both
        // guilds. Offline members are not notified.
        internal static void NotifyAllianceBoth(Guild a, Guild b, string chatText, string hudText)
        {
            // Passing the same Guild object twice gives a single entry, so its members are not
            // notified twice.
            Guild[] sides = ReferenceEquals(a, b) ? new[] { a } : new[] { a, b };
            foreach (Guild side in sides)
            {
                if (side == null)
                {
                    continue;
                }

                HashSet<string> online;
                try
                {
                    online = OnlinePlayerIds();
                }
                catch (Exception)
                {
                    continue;
                }

                foreach (GuildMember member in side.Members)
                {
                    if (member == null || string.IsNullOrEmpty(member.StablePlayerIdValue) ||
                        !online.Contains(member.StablePlayerIdValue))
                    {
                        continue;
                    }

                    StablePlayerId stable = StablePlayerId.FromPersistedString(member.StablePlayerIdValue);
                    if (!stable.IsValid)
                    {
                        continue;
                    }

                    try
                    {
                        PushNotice(stable, "GuildChatMessage",
                            EncodeChatMessage(side.Tag, "Notice", string.Empty, chatText));
                        PushHudNotice(stable, HudTopLeft, hudText + ": " + a.Name + " + " + b.Name);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        // --- Break ---------------------------------------------------------------

        private static void OnBreakAlliance(MessageEnvelope envelope)
        {
            if (!IsServerAuthority())
            {
                return;
            }

            if (!TryGetActorAndGuild(envelope, out StablePlayerId actor, out Guild guild, out string guildError))
            {
                ReplyResult(envelope.SenderId, "BreakAllianceResult", false, guildError, string.Empty);
                return;
            }

            if (!IsFounderOf(guild, actor))
            {
                ReplyResult(actor, "BreakAllianceResult", false, "Only the founder can break alliances.", string.Empty);
                return;
            }

            if (!TryReadSingleString(envelope.PayloadBytes, out string nameOrTag, out string decodeError))
            {
                ReplyResult(actor, "BreakAllianceResult", false, decodeError, string.Empty);
                return;
            }

            Guild target = FindGuildByName((nameOrTag ?? string.Empty).Trim());
            if (target == null)
            {
                ReplyResult(actor, "BreakAllianceResult", false, "No guild named '" + nameOrTag + "'.", string.Empty);
                return;
            }

            // The pair key lets the check and the break work whichever side the founder is on.
            string key = AllianceIdFor(guild.GuildId, target.GuildId);
            EnsureAlliances();
            if (!_alliances.ContainsKey(key))
            {
                ReplyResult(actor, "BreakAllianceResult", false, "You are not allied with " + target.Name + ".", string.Empty);
                return;
            }

            DateTime now = DateTime.UtcNow;
            // The arming stamp is kept per pair, not per founder, so a confirming command from
            // either founder within the window completes the break. Example: armed at t=0, a
            // command at t=45 confirms, while one at t=75 (more than 60s later) re-arms. A gap of
            // exactly 60s still confirms, because the test is strictly greater than.
            if (!PendingAllianceBreaks.TryGetValue(key, out DateTime armedAt) ||
                (now - armedAt).TotalSeconds > AllianceBreakConfirmSeconds)
            {
                PendingAllianceBreaks[key] = now;
                ReplyResult(actor, "BreakAllianceResult", false,
                    "This will break the alliance with '" + target.Name + "' [" + target.Tag + "] - shared map and /a " +
                    "end immediately, both guilds told. Type /guild ally break " + target.Tag + " again within " +
                    AllianceBreakConfirmSeconds + " seconds to confirm.",
                    string.Empty);
                return;
            }

            // The stamp is cleared before the break, so a later break on a pair formed again
            // starts from the arming step.
            PendingAllianceBreaks.Remove(key);
            BreakAllianceRow(key, guild, target, actor);
            ReplyResult(actor, "BreakAllianceResult", true, null, target.Name);
        }

        // Deletes the alliance row, records history on both guilds, saves them
        // and notifies both sides. The caller has already resolved both guilds.
        internal static void BreakAllianceRow(string allianceId, Guild a, Guild b, StablePlayerId brokenBy)
        {
            try
            {
                GuildStores.Alliances.Delete(allianceId);
            }
            catch (Exception ex)
            {
                Log?.LogError("[Guilds] Failed to delete alliance '" + allianceId + "': " + ex.Message);
                return;
            }

            _alliances.Remove(allianceId);

            if (a != null)
            {
                AppendHistory(a, "AllianceBroken", brokenBy, null, "Pact with " + (b != null ? b.Name : "?") + " broken.");
            }

            if (b != null)
            {
                AppendHistory(b, "AllianceBroken", brokenBy, null, "Pact with " + (a != null ? a.Name : "?") + " broken.");
            }

            if (a != null)
            {
                TrySaveGuild(a);
            }

            if (b != null)
            {
                TrySaveGuild(b);
            }

            // The notice goes out only when both guilds resolved, because it names both. A missing
            // side still has its history written and saved.
            if (a != null && b != null)
            {
                NotifyAllianceBoth(a, b,
                    "Alliance broken: " + a.Name + " and " + b.Name + " go their separate ways.",
                    "Alliance broken");
            }

            Log?.LogInfo("[Guilds] Alliance '" + allianceId + "' broken by " + brokenBy + ".");
        }

        // Wipes every alliance row a guild is party to, so no alliance keeps
        // referencing a disbanded guild; each partner is told.
        internal static void DissolveAlliances(Guild guild, StablePlayerId disbandedBy)
        {
            if (guild == null)
            {
                return;
            }

            foreach (Alliance a in AlliancesOf(guild.GuildId).ToList())
            {
                string partnerId = AlliedGuildId(a, guild.GuildId);
                Guild partner = !string.IsNullOrEmpty(partnerId) ? LoadGuild(partnerId) : null;

                try
                {
                    GuildStores.Alliances.Delete(a.AllianceId);
                }
                catch (Exception ex)
                {
                    Log?.LogError("[Guilds] Failed to delete alliance on disband '" + a.AllianceId + "': " + ex.Message);
                    continue;
                }

                _alliances.Remove(a.AllianceId);

                if (partner != null)
                {
                    AppendHistory(partner, "AllianceBroken", disbandedBy, null, "Pact with " + guild.Name + " ended: guild disbanded.");
                    TrySaveGuild(partner);
                    // Passing the partner as both sides notifies its members once, with the HUD
                    // text reading "Ally disbanded: P + P".
                    NotifyAllianceBoth(partner, partner,
                        "Your alliance with " + guild.Name + " [" + guild.Tag + "] ended: they disbanded.",
                        "Ally disbanded");
                }
            }
        }

        // --- List (/guild ally list) ---------------------------------------------

        private static void OnAllianceList(MessageEnvelope envelope)
        {
            if (!IsServerAuthority())
            {
                return;
            }

            if (!TryGetActorAndGuild(envelope, out StablePlayerId actor, out Guild guild, out string guildError))
            {
                PushNotice(envelope.SenderId, "AllianceListResult", EncodeStringList(new[] { "!ERROR!", guildError }));
                return;
            }

            List<string> rows = new() { "OK" };
            foreach (Alliance alliance in AlliancesOf(guild.GuildId))
            {
                string partnerId = AlliedGuildId(alliance, guild.GuildId);
                Guild partner = !string.IsNullOrEmpty(partnerId) ? LoadGuild(partnerId) : null;
                // A partner that no longer loads still shows up as a line, so the count shown
                // matches the rows held.
                rows.Add(partner != null
                    ? partner.Name + " [" + partner.Tag + "] since " + alliance.EstablishedAtUtc.ToString("yyyy-MM-dd")
                    : "(a disbanded guild) since " + alliance.EstablishedAtUtc.ToString("yyyy-MM-dd"));
            }

            PushNotice(actor, "AllianceListResult", EncodeStringList(rows.ToArray()));
        }

        /// <summary>
        /// Client-side reader for the list format. A dedicated server has no console to print to,
        /// so it returns straight away. A bare "OK" means no allies.
        /// </summary>
        private static void OnAllianceListResult(MessageEnvelope envelope)
        {
            if (ZNet.instance != null && ZNet.instance.IsDedicated())
            {
                return;
            }

            try
            {
                // An empty or undecodable payload is dropped without printing anything.
                if (!TryReadStringList(envelope.PayloadBytes, out List<string> lines) || lines.Count == 0)
                {
                    return;
                }

                if (lines[0] == "!ERROR!")
                {
                    Print(lines.Count > 1 ? lines[1] : "Alliance list failed.");
                    return;
                }

                if (lines.Count == 1)
                {
                    Print("Your guild has no allies. (/guild ally propose <guild>)");
                    return;
                }

                Print("=== Allies ===");
                for (int i = 1; i < lines.Count; i++)
                {
                    Print(lines[i]);
                }

                Print("Pacts are pairwise: your ally's allies are not yours.");
            }
            catch (Exception)
            {
                Print("Alliance list reply was unreadable.");
            }
        }

        // --- Allied chat (/a) ----------------------------------------------------

        // Every member of an allied guild may speak on the alliance channel.
        private static void OnAllianceChat(MessageEnvelope envelope)
        {
            if (!IsServerAuthority())
            {
                return;
            }

            if (!TryGetActorAndGuild(envelope, out StablePlayerId actor, out Guild guild, out string guildError))
            {
                ReplyResult(envelope.SenderId, "AllianceChatResult", false, guildError, string.Empty);
                return;
            }

            if (!TryReadChatText(envelope, "AllianceChatResult", actor, out string text))
            {
                return;
            }

            // "a" keys the throttle for this channel, apart from the other chat channels that call
            // TryChatThrottle.
            if (!TryChatThrottle("a", actor, "AllianceChatResult"))
            {
                return;
            }

            List<Alliance> allies = AlliancesOf(guild.GuildId);
            if (allies.Count == 0)
            {
                ReplyResult(actor, "AllianceChatResult", false, "Your guild has no allies.", string.Empty);
                return;
            }

            GuildMember sender = FindMember(guild, actor.Value);
            GuildRank senderRank = RankOf(guild, sender);
            string displayName = ResolveDisplayName(actor);
            byte[] wire = EncodeChatMessage(guild.Tag, displayName, senderRank != null ? senderRank.Name : null, text);

            // Fan out by STABLE PLAYER ID over the members of my guild and every
            // partner guild — never by tag.
            HashSet<string> recipientIds = new(guild.Members.Select(m => m.StablePlayerIdValue));
            int guildsInvolved = 1;
            foreach (Alliance alliance in allies)
            {
                string partnerId = AlliedGuildId(alliance, guild.GuildId) ?? string.Empty;
                // An alliance row whose partner id is missing becomes an empty id, which is
                // expected to load as null and is skipped. guildsInvolved counts only partners
                // that loaded.
                Guild partner = LoadGuild(partnerId);
                if (partner == null)
                {
                    continue;
                }

                guildsInvolved++;
                foreach (GuildMember member in partner.Members)
                {
                    if (member != null && !string.IsNullOrEmpty(member.StablePlayerIdValue))
                    {
                        recipientIds.Add(member.StablePlayerIdValue);
                    }
                }
            }

            // FanOutToIds returns how many recipients it reached. That number is logged along with
            // the full message text.
            int delivered = FanOutToIds(recipientIds, "AllianceChatMessage", wire);
            Log?.LogInfo("[Guilds] Alliance chat from " + displayName + " [" + guild.Tag + "] to " + delivered +
                         " across " + guildsInvolved + " guild(s): " + text);
        }

        // --- CLIENT: /guild ally ... and /a forwarders ---------------------------

        private static void HandleAlly(string[] args)
        {
            if (args.Length < 3)
            {
                Print("Usage: /guild ally propose <guild> | accept [tag] | decline [tag] | break <tag> | list");
                return;
            }

            // Matching is case-insensitive, so "Propose" and "PROPOSE" both work.
            string sub = args[2].ToLowerInvariant();

            switch (sub)
            {
                case "propose":
                {
                    if (args.Length < 4)
                    {
                        Print("Usage: /guild ally propose <guild>");
                        return;
                    }

                    SendToServer("ProposeAlliance", EncodeSingleString(args[3]));
                    break;
                }
                case "accept":
                {
                    // An omitted tag is sent as an empty string, and the server then answers the
                    // newest pending offer.
                    string tag = args.Length >= 4 ? args[3] : string.Empty;
                    SendToServer("AcceptAlliance", EncodeSingleString(tag));
                    break;
                }
                case "decline":
                {
                    string tag = args.Length >= 4 ? args[3] : string.Empty;
                    SendToServer("DeclineAlliance", EncodeSingleString(tag));
                    break;
                }
                case "break":
                {
                    if (args.Length < 4)
                    {
                        Print("Usage: /guild ally break <tag>");
                        return;
                    }

                    SendToServer("BreakAlliance", EncodeSingleString(args[3]));
                    break;
                }
                case "list":
                    // The server ignores this payload, so an empty string is enough to make a
                    // well-formed message.
                    SendToServer("AllianceList", EncodeSingleString(string.Empty));
                    break;
                default:
                    Print("Unknown /guild ally subcommand '" + sub + "'.");
                    break;
            }
        }

        /// <summary>
        /// Joins every word after the command with single spaces and sends the result as one
        /// string. A missing or whitespace-only message prints the usage text and sends nothing.
        /// </summary>
        public static void HandleAllianceChatCommand(string[] args)
        {
            if (args == null || args.Length < 2 || string.IsNullOrWhiteSpace(string.Join(" ", args.Skip(1))))
            {
                Print("Usage: /a <text>");
                return;
            }

            SendToServer("AllianceChat", EncodeSingleString(string.Join(" ", args.Skip(1))));
        }
    }
}
