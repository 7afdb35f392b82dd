/*
 * Server-side contract negotiation and lookup for the economy: it wires contract request messages
 * and their "...Result" replies, turns a proposer's typed command into a Core consent request, and
 * turns an accepted request into a stored ContractRecord. Two stores hold the shared state: Core's
 * live consent requests for offers still awaiting an answer, and EconomyStores.Contracts for
 * accepted contracts. The calls must run in order, with propose first, then respond or withdraw,
 * and a record exists only after a successful accept and save. The lookup helpers re-read the
 * contract store on each call, and EnsureLive applies expiry lazily whenever a contract is
 * touched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Norvetec.Core;
using Norvetec.Core.Consent;
using Norvetec.Core.Identity;
using Norvetec.Core.IO;
using Norvetec.Core.Networking;
using Norvetec.Economy.Data;
using BepInEx.Logging;

namespace Norvetec.Economy
{
    /// <summary>
    /// Registers the Economy contract server handlers + club-notice receivers.
    ///
    /// Core's dispatch target returns void - handlers cannot reply inline.
    /// Every reply travels back as a namespaced "...Result" message with its
    /// own registered handler.
    ///
    /// Offer flow: ConsentService.Propose (a ContractOffer request with a
    /// ContractOfferPayload) -> the recipient accepts or declines ->
    /// OnRespondContract resolves the request via NorvetecCore.Consent.Respond
    /// and, only on Accepted, creates the ContractRecord (Status="Open").
    ///
    /// Player args are identity-only: the acting identity is envelope.SenderId;
    /// nothing from the payload names the acting identity.
    /// </summary>
    public static partial class EconomyService
    {
        /// <summary>The consent kind for contract offers.</summary>
        internal const string ContractOfferKind = "ContractOffer";

        /// <summary>Shown when an admin runs a bare /market or /emarket.</summary>
        public const string MarketCommandHelpText = "/market edit <field> <value> | /market list [filter] | /market remove - see /market help";
        /// <summary>Shown when /order is run with no valid sub-command.</summary>
        public const string OrderCommandHelpText = "/order create <description> [gold:<amount>] | /order list [filter] | /order cancel <id> | /order fulfill <id>";
        /// <summary>Shown when /contract is run with no valid sub-command.</summary>
        public const string ContractCommandHelpText = "/contract propose <player> <give> get:<get> | /contract pending | list | show | claim | confirm | dispute | cancel | rule - see /contract help";
        /// <summary>Shown when /economy is run with no valid sub-command.</summary>
        public const string EconomyCommandHelpText = "/economy balance [player] | history [player] [count] | grant <player> <amount> <reason> | freeze|unfreeze <player> | repair-balance <player> - see /economy help";

        /// <summary>Consent kind for a proposed land sale.</summary>
        internal const string PropertySaleKind = "PropertySale";
        /// <summary>Consent kind for an offered land rental.</summary>
        internal const string RentalOfferKind = "RentalOffer";

        /// <summary>Shown when /property is run with no valid sub-command.</summary>
        public const string PropertyCommandHelpText = "/property register <radius> | list | sell <id> <buyer> <price> | rent offer <id> <player> <rent> <period-days> [end-days] | pending | accept <id> | decline <id> | rent pay|status|end <id> - see /property help";

        /// <summary>Every piece prefab that can be vanished around a leased zone, derived from the game's own registry.</summary>
        private static List<string> _landlordPiecePrefabNames;
        /// <summary>True once the game has been queried for landlord-piece names, so a missing prefab is not re-scanned on every removal.</summary>
        private static bool _landlordPiecePrefabNamesResolveAttempted;

        /// <summary>
        /// Pairs each request kind with its "...Result" reply kind in the "Economy" namespace.
        /// Plain outcomes go through HandleSimpleResultReply with a fixed success text, while
        /// pending, list and detail replies get dedicated handlers because they carry data back.
        /// </summary>
        internal static void RegisterContractHandlers()
        {
            // Each request handler shown below returns at once unless IsServerAuthority() holds,
            // so only the authoritative side acts on these requests.
            NorvetecCore.Messages.RegisterHandler(
                "Economy", "ProposeContract",
                OnProposeContract);

            NorvetecCore.Messages.RegisterHandler(
                "Economy", "ProposeContractResult",
                r => HandleSimpleResultReply(r, "Contract proposed."));

            NorvetecCore.Messages.RegisterHandler(
                "Economy", "RespondContract",
                OnRespondContract);

            NorvetecCore.Messages.RegisterHandler(
                "Economy", "RespondContractResult",
                r => HandleSimpleResultReply(r, "Response recorded."));

            NorvetecCore.Messages.RegisterHandler(
                "Economy", "WithdrawContract",
                OnWithdrawContract);

            NorvetecCore.Messages.RegisterHandler(
                "Economy", "WithdrawContractResult",
                r => HandleSimpleResultReply(r, "Proposal withdrawn."));

            // Pending proposals come from Core's consent state, not from the contract store, so
            // this listing is separate from RequestContracts.
            NorvetecCore.Messages.RegisterHandler(
                "Economy", "PendingContracts",
                OnPendingContracts);

            NorvetecCore.Messages.RegisterHandler(
                "Economy", "PendingContractsResult",
                OnPendingContractsResult);

            NorvetecCore.Messages.RegisterHandler(
                "Economy", "RequestContracts",
                OnRequestContracts);

            NorvetecCore.Messages.RegisterHandler(
                "Economy", "RequestContractsResult",
                OnContractsResult);

            NorvetecCore.Messages.RegisterHandler(
                "Economy", "ContractDetail",
                OnContractDetail);

            NorvetecCore.Messages.RegisterHandler(
                "Economy", "ContractDetailResult",
                OnContractDetailResult);

            NorvetecCore.Messages.RegisterHandler(
                "Economy", "ClaimContract",
                OnClaimContract);

            NorvetecCore.Messages.RegisterHandler(
                "Economy", "ClaimContractResult",
                r => HandleSimpleResultReply(r, "Fulfillment claimed. The other party must confirm or dispute."));

            NorvetecCore.Messages.RegisterHandler(
                "Economy", "ConfirmContract",
                OnConfirmContract);

            NorvetecCore.Messages.RegisterHandler(
                "Economy", "ConfirmContractResult",
                r => HandleSimpleResultReply(r, "Contract completed."));

            NorvetecCore.Messages.RegisterHandler(
                "Economy", "DisputeContract",
                OnDisputeContract);

            NorvetecCore.Messages.RegisterHandler(
                "Economy", "DisputeContractResult",
                r => HandleSimpleResultReply(r, "Contract disputed and frozen. An admin must rule on it."));

            NorvetecCore.Messages.RegisterHandler(
                "Economy", "CancelContract",
                OnCancelContract);

            NorvetecCore.Messages.RegisterHandler(
                "Economy", "CancelContractResult",
                r => HandleSimpleResultReply(r, "Contract cancelled."));

            NorvetecCore.Messages.RegisterHandler(
                "Economy", "RuleContract",
                OnRuleContract);

            NorvetecCore.Messages.RegisterHandler(
                "Economy", "RuleContractResult",
                r => HandleSimpleResultReply(r, "Ruling recorded."));

            // Club notice receiver (contract proposals + expiry notifications).
            NorvetecCore.Messages.RegisterHandler(
                "Economy", "ContractNotice",
                OnContractNotice);
        }

        /// <summary>
        /// Lazily loads every key under the empty prefix and skips keys whose Load returns null.
        /// Each enumeration re-reads the whole store, so callers that enumerate twice, as
        /// TryFindContract does, make two full passes.
        /// </summary>
        internal static IEnumerable<ContractRecord> AllContracts()
        {
            foreach (string key in EconomyStores.Contracts.ListKeys(string.Empty))
            {
                ContractRecord c = EconomyStores.Contracts.Load(key);
                if (c != null) yield return c;
            }
        }

        /// <summary>
        /// A linear scan with an exact, case-sensitive match on the Core consent id. A null or
        /// empty id returns null, so records that have no consent id are never matched.
        /// </summary>
        internal static ContractRecord FindContractByConsent(string consentRequestId)
        {
            if (string.IsNullOrEmpty(consentRequestId)) return null;
            return AllContracts().FirstOrDefault(c =>
                string.Equals(c.ConsentRequestId, consentRequestId, StringComparison.Ordinal));
        }

        /// <summary>
        /// Resolves a typed id in two passes: an exact case-insensitive match first, then a unique
        /// prefix. For example, if "3fa9" prefixes two contract ids, the method returns false with
        /// ambiguous set to true. If it prefixes one, that record is returned.
        /// </summary>
        internal static bool TryFindContract(string input, out ContractRecord record, out bool ambiguous)
        {
            record = null;
            ambiguous = false;
            if (string.IsNullOrWhiteSpace(input)) return false;
            string needle = input.Trim();
            ContractRecord exact = AllContracts().FirstOrDefault(
                c => string.Equals(c.ContractId, needle, StringComparison.OrdinalIgnoreCase));
            if (exact != null)
            {
                record = exact;
                return true;
            }
            // Prefixes shorter than 4 characters are refused, so a one- to three-letter guess
            // never selects a contract. The 8-character ShortId shown to players clears this
            // minimum.
            if (needle.Length < 4) return false;
            List<ContractRecord> matches = AllContracts()
                .Where(c => c.ContractId != null && c.ContractId.StartsWith(needle, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (matches.Count == 1)
            {
                record = matches[0];
                return true;
            }
            // ambiguous stays false when nothing matched, so callers can tell "not found" apart
            // from "too many matches".
            if (matches.Count > 1) ambiguous = true;
            return false;
        }

        /// <summary>
        /// Party membership is an exact, case-sensitive comparison of the persisted id strings
        /// against either side. An invalid id is never a party, even if a record holds an empty id.
        /// </summary>
        internal static bool IsParty(ContractRecord record, StablePlayerId id)
        {
            if (record == null || !id.IsValid) return false;
            return string.Equals(record.ProposerPlayerIdValue, id.Value, StringComparison.Ordinal)
                || string.Equals(record.TargetPlayerIdValue, id.Value, StringComparison.Ordinal);
        }

        /// <summary>
        /// Does not check membership. Any id that is not the proposer yields the proposer, so a
        /// stranger's id returns the proposer as well; IsParty is the membership test.
        /// </summary>
        internal static StablePlayerId OtherParty(ContractRecord record, StablePlayerId id)
        {
            if (record == null) return default(StablePlayerId);
            if (string.Equals(record.ProposerPlayerIdValue, id.Value, StringComparison.Ordinal))
                return StablePlayerId.FromPersistedString(record.TargetPlayerIdValue);
            return StablePlayerId.FromPersistedString(record.ProposerPlayerIdValue);
        }

        /// <summary>
        /// Prefers the registered display name. If the id is invalid the result is "unknown
        /// player". If the lookup throws or finds no name, the result is "player " plus at most the
        /// first 12 characters of the id; a 32-character id gives "player " plus its first 12.
        /// </summary>
        internal static string NameOf(StablePlayerId id)
        {
            try
            {
                if (!id.IsValid) return "unknown player";
                IPlayerRecord rec = NorvetecCore.Players != null ? NorvetecCore.Players.GetById(id) : null;
                if (rec != null && !string.IsNullOrEmpty(rec.DisplayName)) return rec.DisplayName;
            }
            catch (Exception)
            {
                // Name lookup failed - fall back to a truncated id below.
            }
            string idValue = id.Value ?? string.Empty;
            return "player " + (idValue.Length <= 12 ? idValue : idValue.Substring(0, 12));
        }

        /// <summary>
        /// Returns the first 8 characters of a longer id, or "?" for null or empty. A 32-character
        /// Guid "N" id becomes its first 8 hex digits, which TryFindContract and FindPendingRequest
        /// accept back as a prefix.
        /// </summary>
        internal static string ShortId(string id)
        {
            if (string.IsNullOrEmpty(id)) return "?";
            return id.Length > 8 ? id.Substring(0, 8) : id;
        }

        /// <summary>
        /// Appends one stamped entry, creating the list if it is missing, then drops the oldest
        /// entries until Count is at most ContractRecord.MaxHistoryEntries. The actor id is stored
        /// as null when invalid, as with the system-made Expired entry, and a null note becomes
        /// empty. The record is only changed in memory; the caller saves it.
        /// </summary>
        internal static void AppendHistory(ContractRecord record, string kind, StablePlayerId actor, string note)
        {
            if (record == null) return;
            if (record.History == null) record.History = new List<ContractHistoryEntry>();
            record.History.Add(new ContractHistoryEntry
            {
                AtUtc = DateTime.UtcNow,
                Kind = kind,
                ActorPlayerIdValue = actor.IsValid ? actor.Value : null,
                Note = note ?? string.Empty
            });
            while (record.History.Count > ContractRecord.MaxHistoryEntries) record.History.RemoveAt(0);
        }

        // Expiry is never a scheduled job: it is evaluated and persisted the
        // first time a live command/op touches a contract past ExpiresAtUtc.
        internal static bool EnsureLive(ContractRecord record)
        {
            // Returns true while the contract is still live and false when it is null or has just
            // been expired. A false result tells the caller to stop the operation.
            if (record == null) return false;
            // The check compares the stored status and ExpiresAtUtc against the current UTC time
            // inside Filtering, so the same record can turn from live to expired between two
            // commands.
            if (!Filtering.ContractIsExpired(record.Status, record.ExpiresAtUtc, DateTime.UtcNow)) return true;
            // The old status is kept so the history note can name it, for example "Expired while
            // Open.", and so a failed save can restore it.
            string wasStatus = record.Status;
            record.Status = "Expired";
            AppendHistory(record, "Expired", default(StablePlayerId), "Expired while " + wasStatus + ".");
            try
            {
                EconomyStores.Contracts.Save(record.ContractId, record);
            }
            catch (Exception ex)
            {
                if (Log != null) Log.LogError("[Economy] Failed to save expired contract " + record.ContractId + ": " + ex.Message);
                // The save failed, so the status and the entry just appended are rolled back to
                // keep memory matching the store. The method then reports the contract live, and
                // expiry is retried on the next touch.
                record.Status = wasStatus;
                record.History.RemoveAt(record.History.Count - 1);
                return true;
            }
            // The event and both notices go out only after the save succeeded, so no one is told
            // about an expiry that was not persisted.
            NorvetecCore.Events.Publish(new ContractExpiredEvent("Economy", record.ContractId));
            NotifyParty(record.ProposerPlayerIdValue, "Contract " + ShortId(record.ContractId) + " expired before completion.");
            NotifyParty(record.TargetPlayerIdValue, "Contract " + ShortId(record.ContractId) + " expired before completion.");
            return false;
        }

        /// <summary>
        /// Parses a persisted id string and pushes the text as a single encoded string under
        /// "ContractNotice". An unparsable or invalid id is dropped without any error, and any
        /// exception from the push is swallowed.
        /// </summary>
        internal static void NotifyParty(string playerIdValue, string text)
        {
            try
            {
                StablePlayerId id = StablePlayerId.FromPersistedString(playerIdValue);
                if (!id.IsValid) return;
                PushNotice(id, "ContractNotice", EncodeSingleString(text));
            }
            catch (Exception)
            {
                // Offline parties simply miss the live notice; tables hold the truth.
            }
        }

        /// <summary>
        /// Every path ends in false with a denyReason except the one where the actor matches a
        /// connected peer whose socket host name is on the game's admin list. An outer catch turns
        /// any unexpected throw into a denial.
        /// </summary>
        internal static bool TryAuthorizeAdmin(StablePlayerId actor, out string denyReason)
        {
            denyReason = null;
            try
            {
                if (!actor.IsValid) { denyReason = "Unresolvable identity."; return false; }
                ZNetPeer peer = null;
                try
                {
                    // Finds the live connection whose derived identity equals the actor. The host
                    // name for the admin check is then read from that connection and never from
                    // anything the client sent.
                    foreach (ZNetPeer p in ZNet.instance.GetConnectedPeers())
                    {
                        if (PeerIdentity.FromPeer(p) == actor) { peer = p; break; }
                    }
                }
                catch (Exception)
                {
                    // Peer enumeration failed - no peer is denied below.
                }
                if (peer == null) { denyReason = "Could not find your connection."; return false; }
                string hostName = null;
                try
                {
                    hostName = peer.m_socket != null ? peer.m_socket.GetHostName() : null;
                }
                catch (Exception)
                {
                    // Hostname read failed - treated as not-an-admin below.
                }
                // A missing or empty host name is a denial, so an unreadable socket can never pass
                // the admin list check.
                if (string.IsNullOrEmpty(hostName)) { denyReason = "Could not verify your connection."; return false; }
                if (ZNet.instance == null || !ZNet.instance.IsAdmin(hostName))
                {
                    if (Log != null) Log.LogInfo("[Economy] Contract ruling DENIED (not on admin list) for '" + actor + "'.");
                    denyReason = "Admin only.";
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                if (Log != null) Log.LogWarning("[Economy] Admin check threw for '" + actor + "': " + ex.Message);
                denyReason = "Admin check failed.";
                return false;
            }
        }

        // ------------------------------------------------------------------
        // Proposal
        // ------------------------------------------------------------------
        private static void OnProposeContract(MessageEnvelope envelope)
        {
            // The acting identity is the envelope sender. If it is invalid, the request is dropped
            // without a reply because there is no one to answer.
            if (!IsServerAuthority()) return;
            StablePlayerId proposer = envelope.SenderId;
            if (!proposer.IsValid) return;

            string raw, err;
            // The whole command tail arrives as one string and is tokenized here on single spaces,
            // with empty entries removed.
            if (!TryReadSingleString(envelope.PayloadBytes, out raw, out err) || string.IsNullOrWhiteSpace(raw))
            {
                ReplyResult(proposer, "ProposeContractResult", false,
                    "Usage: /contract propose <player> <give> get:<get> [gold:<n>] [hours:<n>]", string.Empty);
                return;
            }
            string[] tokens = raw.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length < 3)
            {
                ReplyResult(proposer, "ProposeContractResult", false,
                    "Usage: /contract propose <player> <give> get:<get> [gold:<n>] [hours:<n>]", string.Empty);
                return;
            }

            // Snapshots the online players: names lists every name in peer order for
            // ResolvePlayerName, and peerByName buckets peers by name ignoring case. Names
            // differing only by case therefore land in one bucket.
            List<string> names = new List<string>();
            Dictionary<string, List<ZNetPeer>> peerByName = new Dictionary<string, List<ZNetPeer>>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (ZNetPeer p in ZNet.instance.GetConnectedPeers())
                {
                    if (p == null || string.IsNullOrEmpty(p.m_playerName)) continue;
                    names.Add(p.m_playerName);
                    List<ZNetPeer> bucket;
                    if (!peerByName.TryGetValue(p.m_playerName, out bucket))
                    {
                        bucket = new List<ZNetPeer>();
                        peerByName[p.m_playerName] = bucket;
                    }
                    // Guards against the same peer object being added to one bucket twice, which
                    // would falsely look like a shared name.
                    if (!bucket.Contains(p)) bucket.Add(p);
                }
            }
            catch (Exception)
            {
                // Snapshot failed - resolution below simply finds no target.
            }
            string targetName;
            int consumed;
            // ResolvePlayerName matches leading tokens against the online names and reports in
            // consumed how many tokens formed the name. That lets multi-word names work, and the
            // rest becomes the offer text.
            if (!Filtering.ResolvePlayerName(names, tokens, out targetName, out consumed))
            {
                ReplyResult(proposer, "ProposeContractResult", false,
                    "No online player matches '" + tokens[0] + "' (or more than one does - be more specific). Target must be online to start a contract.", string.Empty);
                return;
            }
            // Refuses when two connected peers carry this name ignoring case, since picking either
            // could bind the contract to the wrong player.
            if (peerByName[targetName].Count > 1)
            {
                ReplyResult(proposer, "ProposeContractResult", false,
                    "Two online players share that name - cannot tell them apart. Ask one to rename.", string.Empty);
                return;
            }
            StablePlayerId target = PeerIdentity.FromPeer(peerByName[targetName][0]);
            if (!target.IsValid)
            {
                ReplyResult(proposer, "ProposeContractResult", false,
                    "Could not resolve that player's identity yet - try again in a moment.", string.Empty);
                return;
            }
            // Compares resolved identities rather than names, so a renamed self still counts as
            // the proposer.
            if (target == proposer)
            {
                ReplyResult(proposer, "ProposeContractResult", false, "You cannot contract with yourself.", string.Empty);
                return;
            }

            // Remaining tokens: give ... get:<get>, optional gold:<n>, optional hours:<n>.
            string goldText;
            long? signedGold;
            // Rejoins the tokens after the name and parses the gold token out first. Any hours
            // token is then parsed from what remains, and the leftover bodyText holds only the
            // give and get parts.
            Filtering.ParseGoldToken(string.Join(" ", tokens.Skip(consumed).ToArray()), out goldText, out signedGold);
            string bodyText;
            int? hoursOverride;
            Filtering.ParseHoursToken(goldText, out bodyText, out hoursOverride);
            string direction = "TargetToProposer";
            // With no gold token, signedGold is null and this lifted comparison is false, so
            // direction stays TargetToProposer. For example, a parsed -50 becomes Gold 50 with
            // direction ProposerToTarget.
            if (signedGold < 0)
            {
                // Leading '-' on the amount means the proposer pays instead.
                direction = "ProposerToTarget";
                signedGold = -signedGold;
            }
            string give, get, splitErr;
            // splitErr is sent back verbatim as the usage error when the get: part is missing or
            // malformed.
            if (!Filtering.SplitGiveGet(bodyText, out give, out get, out splitErr))
            {
                ReplyResult(proposer, "ProposeContractResult", false, splitErr, string.Empty);
                return;
            }
            // The length limit applies to each of give and get separately, using the configured
            // maximum.
            int maxLen = EconomyPlugin.MaxContractFieldLength.Value;
            if (!Filtering.IsWithinLength(give, maxLen) || !Filtering.IsWithinLength(get, maxLen))
            {
                ReplyResult(proposer, "ProposeContractResult", false,
                    "Give/get text is too long (max " + maxLen + " characters each).", string.Empty);
                return;
            }

            // An hours token overrides the configured default, and the value is then clamped to 1
            // through 168. For example, hours 0 becomes 1, and hours 500 becomes 168.
            int hours = hoursOverride.HasValue ? hoursOverride.Value : EconomyPlugin.ContractProposalHours.Value;
            if (hours < 1) hours = 1;
            if (hours > 168) hours = 168; // proposal window is capped at a week
            // The completion window is clamped to 1 through 30 days and fixed now. It is stored in
            // the payload because the record is created only later, when the offer is accepted.
            int expiryDays = EconomyPlugin.ContractExpiryDays.Value;
            if (expiryDays < 1) expiryDays = 1;
            if (expiryDays > 30) expiryDays = 30;

            // expiryDays rides along so the record can be created on accept.
            ContractOfferPayload payload = new ContractOfferPayload
            {
                Give = give,
                Get = get,
                Gold = signedGold,
                GoldDirection = direction,
                ExpiryDays = expiryDays
            };

            IConsentRequest request;
            try
            {
                // Core keeps the request for the given lifetime. Its InvalidOperationException
                // message goes to the proposer unchanged, while any other failure is logged and
                // answered generically.
                request = NorvetecCore.Consent.Propose(
                    ContractOfferKind, proposer, target, payload, TimeSpan.FromHours(hours));
            }
            catch (InvalidOperationException ex)
            {
                ReplyResult(proposer, "ProposeContractResult", false, ex.Message, string.Empty);
                return;
            }
            catch (Exception ex)
            {
                if (Log != null) Log.LogWarning("[Economy] Propose failed: " + ex.Message);
                ReplyResult(proposer, "ProposeContractResult", false, "Could not create the proposal.", string.Empty);
                return;
            }

            // The wording is from the recipient's point of view: ProposerToTarget means the
            // recipient receives the gold. When Gold is null the bracketed part is left out.
            string offerText = "give " + give + " / get " + get
                + (signedGold.HasValue ? " (" + signedGold.Value + " gold, " + (direction == "ProposerToTarget" ? "you're paid if accepted" : "you pay if accepted") + ")" : string.Empty);
            // The notice carries the 8-character prefix of the request id, which
            // FindPendingRequest accepts because it is at least 4 characters.
            NotifyParty(target.Value, NameOf(proposer) + " proposes a contract: " + offerText
                + ". /contract accept " + ShortId(request.RequestId) + " or /contract decline "
                + ShortId(request.RequestId) + " (expires in " + hours + "h).");
            // The reply's data field is the short request id, so the proposer can later withdraw
            // the offer with it.
            ReplyResult(proposer, "ProposeContractResult", true,
                "Proposed to " + targetName + " (" + hours + "h to answer).", ShortId(request.RequestId));
        }

        // Finds one of the calling player's open incoming (or outgoing) contract
        // proposals by id or unambiguous id prefix, straight from Core's live
        // consent state.
        private static IConsentRequest FindPendingRequest(StablePlayerId actor, string input, bool incomingOnly)
        {
            // A blank input returns null. GetPending may list requests the actor both sent and
            // received, so only ContractOffer requests are kept, and only incoming ones when
            // incomingOnly is set.
            if (string.IsNullOrWhiteSpace(input)) return null;
            string needle = input.Trim();
            List<IConsentRequest> mine = new List<IConsentRequest>();
            try
            {
                foreach (IConsentRequest r in NorvetecCore.Consent.GetPending(actor))
                {
                    if (!string.Equals(r.Kind, ContractOfferKind, StringComparison.Ordinal)) continue;
                    if (incomingOnly && r.TargetId != actor) continue;
                    mine.Add(r);
                }
            }
            catch (Exception)
            {
                // A failure reading Core's pending state is treated as "no such request" rather
                // than an error shown to the player.
                return null;
            }

            IConsentRequest exact = mine.FirstOrDefault(r => string.Equals(r.RequestId, needle, StringComparison.OrdinalIgnoreCase));
            if (exact != null) return exact;
            // Uses the same two-pass rule as TryFindContract, but an ambiguous prefix simply
            // yields null with no separate signal.
            if (needle.Length < 4) return null;
            List<IConsentRequest> matches = mine
                .Where(r => r.RequestId.StartsWith(needle, StringComparison.OrdinalIgnoreCase))
                .ToList();
            return matches.Count == 1 ? matches[0] : null;
        }

        // ------------------------------------------------------------------
        // Respond (accept / decline)
        // ------------------------------------------------------------------
        private static void OnRespondContract(MessageEnvelope envelope)
        {
            // The responder is the envelope sender and must be the request's target, because
            // FindPendingRequest is called with incomingOnly set.
            if (!IsServerAuthority()) return;
            StablePlayerId target = envelope.SenderId;
            if (!target.IsValid) return;

            string id, accept, err;
            // Two strings arrive: the request id or prefix, and a flag string.
            if (!TryReadTwoStrings(envelope.PayloadBytes, out id, out accept, out err) || string.IsNullOrWhiteSpace(id))
            {
                ReplyResult(target, "RespondContractResult", false,
                    "Usage: /contract accept <id> | /contract decline <id> (id from /contract pending).", string.Empty);
                return;
            }
            // Only the exact flag "1", after trimming, means accept. Any other value, including an
            // empty one, is a decline.
            bool isAccept = string.Equals((accept ?? string.Empty).Trim(), "1", StringComparison.Ordinal);

            IConsentRequest request = FindPendingRequest(target, id, true);
            if (request == null)
            {
                // A racing duplicate accept lands here after the first one
                // already resolved the request - answer idempotently instead
                // of erroring for a response that actually succeeded. Only the
                // sender's own accepted proposals count, by the same 4-character
                // minimum prefix as a pending one.
                ContractRecord existing = id.Trim().Length < 4 ? null : AllContracts().FirstOrDefault(
                    c => !string.IsNullOrEmpty(c.ConsentRequestId) && string.Equals(c.TargetPlayerIdValue, target.Value, StringComparison.Ordinal)
                         && c.ConsentRequestId.StartsWith(id.Trim(), StringComparison.OrdinalIgnoreCase));
                // Reached when no pending request matched. An accept whose id prefix of at least 4
                // characters matches the consent id of a stored contract, where this sender is the
                // target, is answered as success with that contract's short id. Without uniqueness
                // checks, the first match found wins.
                if (isAccept && existing != null)
                {
                    ReplyResult(target, "RespondContractResult", true, "Already accepted.", ShortId(existing.ContractId));
                    return;
                }
                ReplyResult(target, "RespondContractResult", false,
                    "No such pending proposal (wrong id, already resolved, expired, or lost to a restart).", string.Empty);
                return;
            }

            // The accept/decline decision and the ContractRecord creation live
            // together here, both keyed off the same request: a
            // ContractRecord is created only when this returns Accepted.
            ConsentStatus status;
            try
            {
                // Core checks that the responder is the target and resolves the request. Its
                // exceptions map to player-facing replies: UnauthorizedAccessException means a
                // wrong responder, and InvalidOperationException means the request is gone.
                status = NorvetecCore.Consent.Respond(request.RequestId, target, isAccept);
            }
            catch (UnauthorizedAccessException)
            {
                ReplyResult(target, "RespondContractResult", false, "Only the recipient can answer a proposal.", string.Empty);
                return;
            }
            catch (InvalidOperationException)
            {
                ReplyResult(target, "RespondContractResult", false,
                    "No such pending proposal (expired or lost to a restart).", string.Empty);
                return;
            }
            catch (Exception ex)
            {
                if (Log != null) Log.LogWarning("[Economy] Respond failed: " + ex.Message);
                ReplyResult(target, "RespondContractResult", false, "Could not record the response.", string.Empty);
                return;
            }

            // The request may have lapsed between the lookup and Respond, and Core then reports
            // Expired instead of throwing.
            if (status == ConsentStatus.Expired)
            {
                ReplyResult(target, "RespondContractResult", false,
                    "That proposal already expired - ask them to propose again.", string.Empty);
                return;
            }
            // A decline notifies the proposer and is answered as success. An accept that Core did
            // not return as Accepted is answered "Already recorded." and creates nothing.
            if (status != ConsentStatus.Accepted)
            {
                if (!isAccept) NotifyParty(request.ProposerId.Value, NameOf(target) + " declined your contract proposal (" + ShortId(request.RequestId) + ").");
                ReplyResult(target, "RespondContractResult", true, isAccept ? "Already recorded." : "Declined.", string.Empty);
                return;
            }

            // --- Accepted: create the ContractRecord, Status="Open" ---
            ContractRecord existingRec = FindContractByConsent(request.RequestId); // accept raced a duplicate request
            // A record already tied to this consent id means an earlier accept created it, so that
            // contract is reported rather than a second one being created.
            if (existingRec != null)
            {
                ReplyResult(target, "RespondContractResult", true, "Already accepted.", ShortId(existingRec.ContractId));
                return;
            }
            // The payload is the ContractOfferPayload built at proposal time. Any other type
            // cannot supply the offer fields, so no record is made.
            ContractOfferPayload payload = request.Payload as ContractOfferPayload;
            if (payload == null)
            {
                if (Log != null) Log.LogError("[Economy] Accepted ContractOffer " + request.RequestId + " has an unusable payload - cannot create the record.");
                ReplyResult(target, "RespondContractResult", false, "Proposal data was unusable. Ask them to propose again.", string.Empty);
                return;
            }

            // A new 32-character Guid "N" becomes the contract id. The expiry counts from
            // acceptance; for example, ExpiryDays 7 sets ExpiresAtUtc seven days after this
            // moment.
            ContractRecord rec = new ContractRecord
            {
                SchemaVersion = 2,
                ContractId = Guid.NewGuid().ToString("N"),
                ConsentRequestId = request.RequestId,
                ProposerPlayerIdValue = request.ProposerId.Value,
                TargetPlayerIdValue = request.TargetId.Value,
                GiveText = payload.Give,
                GetText = payload.Get,
                GoldAmount = payload.Gold,
                GoldDirection = payload.GoldDirection,
                Status = "Open",
                CreatedAtUtc = DateTime.UtcNow,
                AcceptedAtUtc = DateTime.UtcNow,
                ExpiresAtUtc = DateTime.UtcNow.AddDays(payload.ExpiryDays),
                History = new List<ContractHistoryEntry>()
            };
            // The history opens with the proposer's terms and then the target's acceptance, both
            // stamped now, since the proposal time is not carried in the payload.
            AppendHistory(rec, "Proposed", request.ProposerId, "give " + payload.Give + " / get " + payload.Get);
            AppendHistory(rec, "Accepted", request.TargetId, string.Empty);

            try
            {
                // Core has already resolved the request at this point, so a failed save leaves an
                // accepted request with no record. The distinct error reply tells the player it
                // did not succeed.
                EconomyStores.Contracts.Save(rec.ContractId, rec);
            }
            catch (Exception ex)
            {
                // The consent was already resolved by Core above, but no record
                // exists - surface a distinct error rather than pretend success.
                if (Log != null) Log.LogError("[Economy] Failed to save new contract " + rec.ContractId + ": " + ex.Message);
                ReplyResult(target, "RespondContractResult", false, "Server failed to save the contract. Try again.", string.Empty);
                return;
            }

            // The event and the proposer's notice are sent only after the record is stored.
            NorvetecCore.Events.Publish(new ContractOpenedEvent(
                "Economy", rec.ContractId, request.ProposerId, request.TargetId));

            NotifyParty(request.ProposerId.Value, NameOf(target) + " accepted - contract " + ShortId(rec.ContractId)
                + " is Open (" + payload.ExpiryDays + " days to complete). Deliver, then /contract claim "
                + ShortId(rec.ContractId) + ".");
            ReplyResult(target, "RespondContractResult", true, "Contract " + ShortId(rec.ContractId) + " is Open.", ShortId(rec.ContractId));
        }

        // ------------------------------------------------------------------
        // Withdraw (proposer cancels their own pending offer)
        // ------------------------------------------------------------------
        private static void OnWithdrawContract(MessageEnvelope envelope)
        {
            // The withdrawer is the envelope sender. Invalid senders are dropped without a reply.
            if (!IsServerAuthority()) return;
            StablePlayerId proposer = envelope.SenderId;
            if (!proposer.IsValid) return;

            string id, err;
            if (!TryReadSingleString(envelope.PayloadBytes, out id, out err) || string.IsNullOrWhiteSpace(id))
            {
                ReplyResult(proposer, "WithdrawContractResult", false,
                    "Usage: /contract withdraw <proposal-id> (id from /contract pending).", string.Empty);
                return;
            }

            // The lookup includes outgoing requests, and the explicit ProposerId check that
            // follows ensures a target cannot withdraw an offer made to them.
            IConsentRequest request = FindPendingRequest(proposer, id, false);
            if (request == null || request.ProposerId != proposer)
            {
                ReplyResult(proposer, "WithdrawContractResult", false,
                    "No such pending proposal of yours (already resolved, expired, or lost to a restart).", string.Empty);
                return;
            }

            try
            {
                // Any failure in Core's Cancel is logged and reported, and the target is then not
                // notified.
                NorvetecCore.Consent.Cancel(request.RequestId, proposer);
            }
            catch (Exception ex)
            {
                if (Log != null) Log.LogWarning("[Economy] Withdraw failed: " + ex.Message);
                ReplyResult(proposer, "WithdrawContractResult", false, "Could not withdraw it.", string.Empty);
                return;
            }

            // The target learns of the withdrawal through a pushed notice, and the proposer gets a
            // success reply with empty text and data.
            NotifyParty(request.TargetId.Value, NameOf(proposer) + " withdrew their contract proposal (" + ShortId(request.RequestId) + ").");
            ReplyResult(proposer, "WithdrawContractResult", true, string.Empty, string.Empty);
        }
    }
}
