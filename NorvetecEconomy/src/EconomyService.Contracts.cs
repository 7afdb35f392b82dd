/*
 * Serves a player contract workflow across server and client: server handlers list, show and move
 * contracts through their statuses, client handlers print the replies, and a console dispatcher
 * turns /contract subcommands into server messages. Each server handler gives up unless it holds
 * server authority and the sender id is valid, then resolves an id query through TryFindContract
 * and checks the actor's rights. A status change is written onto the record first, followed by a
 * history entry and a save; events and notices go out only after the save succeeds. Confirm is the
 * only step that moves gold: it debits, then credits, and refunds the debit if the credit fails.
 * Every reply is a ZPackage whose field order must match the client handler that reads it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Norvetec.Core;
using Norvetec.Core.Consent;
using Norvetec.Core.Events;
using Norvetec.Core.Identity;
using Norvetec.Core.Networking;
using Norvetec.Economy.Data;

namespace Norvetec.Economy
{
    // Contracts: Open -> (FulfillClaimed) -> Completed, with Disputed / Cancelled / Expired.
    // Gold settles on confirm: a settlement debits the payer and credits the payee via
    // TryApplyDelta, and if the credit fails the debit is refunded - money never vanishes.
    public static partial class EconomyService
    {
        // ---- server: proposals ----------------------------------------------------------------

        private static void OnPendingContracts(MessageEnvelope envelope)
        {
            // Clients that receive this message return at once, and an invalid sender gets no
            // reply at all.
            if (!IsServerAuthority()) return;
            StablePlayerId actor = envelope.SenderId;
            if (!actor.IsValid) return;

            // Only real contract offers are listed here - other kinds live in the same store.
            List<IConsentRequest> pending = new List<IConsentRequest>();
            // If the lookup throws, the error is only logged and an empty list is still sent, so
            // the player sees "no pending proposals" instead of getting no answer.
            try
            {
                foreach (IConsentRequest req in NorvetecCore.Consent.GetPending(actor))
                {
                    // The consent store holds more than contract offers, so only requests whose
                    // Kind matches ContractOfferKind exactly (ordinal) are kept.
                    if (string.Equals(req.Kind, ContractOfferKind, StringComparison.Ordinal))
                        pending.Add(req);
                }
            }
            catch (Exception exc)
            {
                Log?.LogWarning($"[Economy] Pending lookup failed: {exc.Message}");
            }

            ZPackage payload = new ZPackage();
            // The count and the Take use the same cap of 20, so the count always equals the number
            // of records written. For example, 27 pending offers write a count of 20 followed by
            // 20 records, and the client reads exactly that many.
            payload.Write(Math.Min(pending.Count, 20));
            foreach (IConsentRequest req in pending.Take(20))
            {
                // The request is incoming when the actor is its target; the other party shown is
                // then the proposer, and otherwise it is the target.
                bool incoming = req.TargetId == actor;
                StablePlayerId other = incoming ? req.ProposerId : req.TargetId;
                // When the payload is not a ContractOfferPayload, give, get and gold are written
                // as empty strings, so each record still has seven fields.
                ContractOfferPayload detail = req.Payload as ContractOfferPayload;
                payload.Write(req.RequestId ?? string.Empty);
                payload.Write(incoming ? "in" : "out");
                payload.Write(NameOf(other));
                payload.Write(detail?.Give ?? string.Empty);
                payload.Write(detail?.Get ?? string.Empty);
                // Gold is sent as text, with an empty string meaning no gold term; the client adds
                // "(n gold)" only when this is non-empty.
                payload.Write(detail?.Gold.HasValue == true ? detail.Gold.Value.ToString() : string.Empty);
                // The cast to int truncates and Math.Max clamps at zero. For example, 5h40m left
                // sends "5", and an offer already past its expiry sends "0".
                int hoursLeft = Math.Max(0, (int)(req.ExpiresAtUtc - DateTime.UtcNow).TotalHours);
                payload.Write(hoursLeft.ToString());
            }
            // The fields go in the order id, direction, name, give, get, gold, hours, which is the
            // order OnPendingContractsResult reads them.
            PushNotice(actor, "PendingContractsResult", payload.GetArray());
        }

        private static void OnRequestContracts(MessageEnvelope envelope)
        {
            if (!IsServerAuthority()) return;
            StablePlayerId actor = envelope.SenderId;
            if (!actor.IsValid) return;

            // The read result is ignored; the ?? below turns a null filter into empty, which gives
            // the default list of non-terminal contracts.
            TryReadSingleString(envelope.PayloadBytes, out string filter, out _);
            filter = (filter ?? string.Empty).Trim();
            // "all" is matched without regard to case and skips every other kind of filtering.
            bool showAll = string.Equals(filter, "all", StringComparison.OrdinalIgnoreCase);

            List<ContractRecord> contracts = AllContracts()
                .Where(c => IsParty(c, actor))
                .ToList();
            // EnsureLive runs on every party contract before filtering, so the status filters see
            // the status it leaves behind. Its bool result is not used here.
            foreach (ContractRecord c in contracts) EnsureLive(c);

            // Newest contracts come first, and at most 50 are sent.
            List<ContractRecord> filtered = contracts
                .Where(c => ContractListVisible(c, filter, showAll))
                .OrderByDescending(c => c.CreatedAtUtc)
                .Take(50)
                .ToList();

            ZPackage payload = new ZPackage();
            // Each record is five strings (id, status, other party's name, give, get), which is
            // the order OnContractsResult reads.
            payload.Write(filtered.Count);
            foreach (ContractRecord c in filtered)
            {
                StablePlayerId other = OtherParty(c, actor);
                payload.Write(c.ContractId ?? string.Empty);
                payload.Write(c.Status ?? string.Empty);
                payload.Write(NameOf(other));
                payload.Write(c.GiveText ?? string.Empty);
                payload.Write(c.GetText ?? string.Empty);
            }
            PushNotice(actor, "RequestContractsResult", payload.GetArray());
        }

        // Default list: open/active contract - still-actionable ones. "list all" or "list <status>" digs
        // into the finished record.
        private static bool ContractListVisible(ContractRecord c, string filter, bool showAll)
        {
            // The checks run in order: "all", then an empty filter, which hides Completed,
            // Cancelled and Expired, then an exact status name. For example, "disputed" matches
            // Disputed contracts only, while a word such as a player name falls through to
            // Filtering.MatchesContractFilter.
            if (showAll) return true;
            if (string.IsNullOrEmpty(filter))
                return !IsTerminal(c.Status);
            if (IsKnownStatus(filter))
                return string.Equals(c.Status, filter, StringComparison.OrdinalIgnoreCase);
            return Filtering.MatchesContractFilter(c, filter);
        }

        /// <summary>
        /// These six names decide whether a list filter is treated as a status; any other word goes
        /// to the free-text filter.
        /// </summary>
        private static bool IsKnownStatus(string s)
            => string.Equals(s, "Open", StringComparison.OrdinalIgnoreCase)
               || string.Equals(s, "FulfillClaimed", StringComparison.OrdinalIgnoreCase)
               || string.Equals(s, "Completed", StringComparison.OrdinalIgnoreCase)
               || string.Equals(s, "Disputed", StringComparison.OrdinalIgnoreCase)
               || string.Equals(s, "Cancelled", StringComparison.OrdinalIgnoreCase)
               || string.Equals(s, "Expired", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The comparison is ordinal, so only exact-case status strings count as terminal. Disputed
        /// is not terminal, so it stays in the default list.
        /// </summary>
        private static bool IsTerminal(string status)
            => string.Equals(status, "Completed", StringComparison.Ordinal)
               || string.Equals(status, "Cancelled", StringComparison.Ordinal)
               || string.Equals(status, "Expired", StringComparison.Ordinal);

        private static void OnContractDetail(MessageEnvelope envelope)
        {
            if (!IsServerAuthority()) return;
            StablePlayerId actor = envelope.SenderId;
            if (!actor.IsValid) return;

            // A failed read and a blank query both get the same usage reply.
            if (!TryReadSingleString(envelope.PayloadBytes, out string query, out _) || string.IsNullOrWhiteSpace(query))
            {
                ReplyResult(actor, "ContractDetailResult", false, "Usage: /contract show <id> (id from /contract list).");
                return;
            }

            // A query that matches several contracts sets ambiguous, and the player is asked for
            // more of the id.
            if (!TryFindContract(query, out ContractRecord record, out bool ambiguous))
            {
                ReplyResult(actor, "ContractDetailResult", false,
                    ambiguous ? "More than one contract matches - use more of the id." : "No such contract.");
                return;
            }

            // An admin can view any contract; anyone else must be one of its parties.
            bool admin = TryAuthorizeAdmin(actor, out _);
            if (!IsParty(record, actor) && !admin)
            {
                ReplyResult(actor, "ContractDetailResult", false, "You are not a party to that contract.");
                return;
            }

            // The result of EnsureLive is ignored, so an expired contract can still be shown, with
            // whatever status it was given.
            EnsureLive(record);

            ZPackage payload = new ZPackage();
            payload.Write(record.ContractId ?? string.Empty);
            payload.Write(record.Status ?? string.Empty);
            // The party names are resolved from the persisted id strings on the record.
            payload.Write(NameOf(StablePlayerId.FromPersistedString(record.ProposerPlayerIdValue)));
            payload.Write(NameOf(StablePlayerId.FromPersistedString(record.TargetPlayerIdValue)));
            payload.Write(record.GiveText ?? string.Empty);
            payload.Write(record.GetText ?? string.Empty);
            // An empty gold field means the contract has no gold term, and the client then leaves
            // out the Gold line.
            payload.Write(record.GoldAmount.HasValue ? record.GoldAmount.Value.ToString() : string.Empty);
            payload.Write(record.CreatedAtUtc.ToString("yyyy-MM-dd HH:mm"));
            payload.Write(record.ExpiresAtUtc.ToString("yyyy-MM-dd HH:mm"));
            payload.Write(record.DisputeReason ?? string.Empty);
            payload.Write(record.ResolutionNote ?? string.Empty);

            // A null history is treated as empty, so a count of 0 is written.
            List<ContractHistoryEntry> history = record.History ?? new List<ContractHistoryEntry>();
            // Only the newest 20 entries are sent, oldest of those first. For example, with 35
            // entries shown is 20 and i runs from 15 to 34.
            int shown = Math.Min(history.Count, 20);
            payload.Write(shown);
            for (int i = history.Count - shown; i < history.Count; i++)
            {
                payload.Write(history[i].AtUtc.ToString("MM-dd HH:mm"));
                payload.Write(history[i].Kind ?? string.Empty);
                payload.Write(NameOf(StablePlayerId.FromPersistedString(history[i].ActorPlayerIdValue)));
                payload.Write(history[i].Note ?? string.Empty);
            }
            // Refusals in this handler use ReplyResult under the same type, which is why the
            // client reads for a refusal first.
            PushNotice(actor, "ContractDetailResult", payload.GetArray());
        }

        // Resolves an id query to a contract the actor is a party to. Shared by the party's lifecycle
        // handlers; sends the failure reply itself so the chat shows why.
        private static bool LoadPartyContract(StablePlayerId actor, string input, string resultType, out ContractRecord record)
        {
            // On every failure path record is set back to null, so a caller can never act on a
            // contract it was refused.
            record = null;
            // The checks run in order: blank input, lookup, party membership, liveness. Each
            // failure sends its own reply to the actor.
            if (string.IsNullOrWhiteSpace(input))
            {
                ReplyResult(actor, resultType, false, "Usage needs a contract id (see /contract list).");
                return false;
            }
            if (!TryFindContract(input, out record, out bool ambiguous))
            {
                ReplyResult(actor, resultType, false,
                    ambiguous ? "More than one contract matches - use more of the id." : "No such contract.");
                return false;
            }
            // Unlike OnContractDetail, there is no admin bypass here; lifecycle actions require
            // being a party.
            if (!IsParty(record, actor))
            {
                ReplyResult(actor, resultType, false, "You are not a party to that contract.");
                record = null;
                return false;
            }
            // EnsureLive returning false is reported as expiry, and the caller never sees the
            // record.
            if (!EnsureLive(record))
            {
                ReplyResult(actor, resultType, false, "That contract already expired.");
                record = null;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Callers change the record before calling this. When it returns false, the actor has
        /// already been told, and the caller returns before publishing events or notifying anyone.
        /// </summary>
        private static bool SaveTransition(ContractRecord record, StablePlayerId actor, string resultType)
        {
            try
            {
                EconomyStores.Contracts.Save(record.ContractId, record);
                return true;
            }
            catch (Exception exc)
            {
                Log?.LogError($"[Economy] Failed to save contract {record.ContractId}: {exc.Message}");
                ReplyResult(actor, resultType, false, "Server failed to save. Try again.");
                return false;
            }
        }

        private static void OnClaimContract(MessageEnvelope envelope)
        {
            if (!IsServerAuthority()) return;
            StablePlayerId actor = envelope.SenderId;
            if (!actor.IsValid) return;

            // A failed read becomes null, which LoadPartyContract answers with its usage message.
            if (!TryReadSingleString(envelope.PayloadBytes, out string query, out _)) query = null;
            if (!LoadPartyContract(actor, query, "ClaimContractResult", out ContractRecord record)) return;

            // Only an Open contract can be claimed; the status comparison is ordinal.
            if (!string.Equals(record.Status, "Open", StringComparison.Ordinal))
            {
                ReplyResult(actor, "ClaimContractResult", false, $"Only an Open contract can be claimed (this one is {record.Status}).");
                return;
            }

            record.Status = "FulfillClaimed";
            // The claimant is recorded so that OnConfirmContract can require the other party to
            // confirm.
            record.ClaimedByPlayerIdValue = actor.Value;
            AppendHistory(record, "ClaimFulfilled", actor, string.Empty);
            if (!SaveTransition(record, actor, "ClaimContractResult")) return;

            // The other party is told the exact confirm and dispute commands, using the short id.
            NotifyParty(OtherParty(record, actor).Value,
                $"{NameOf(actor)} claims contract {ShortId(record.ContractId)} is fulfilled - /contract confirm {ShortId(record.ContractId)} if true, /contract dispute {ShortId(record.ContractId)} <reason> if not.");
            ReplyResult(actor, "ClaimContractResult", true, string.Empty);
        }

        private static void OnConfirmContract(MessageEnvelope envelope)
        {
            if (!IsServerAuthority()) return;
            StablePlayerId actor = envelope.SenderId;
            if (!actor.IsValid) return;

            if (!TryReadSingleString(envelope.PayloadBytes, out string query, out _)) query = null;
            if (!LoadPartyContract(actor, query, "ConfirmContractResult", out ContractRecord record)) return;

            // A contract can only be confirmed while it is FulfillClaimed.
            if (!string.Equals(record.Status, "FulfillClaimed", StringComparison.Ordinal))
            {
                ReplyResult(actor, "ConfirmContractResult", false, $"Nothing to confirm (this one is {record.Status}).");
                return;
            }
            // The player who claimed fulfilment cannot confirm it themselves; confirming must come
            // from the other party.
            if (string.Equals(record.ClaimedByPlayerIdValue, actor.Value, StringComparison.Ordinal))
            {
                ReplyResult(actor, "ConfirmContractResult", false, "You claimed it - the other party confirms.");
                return;
            }

            // Gold settlement, when configured. Debit first (fails cleanly on insufficient gold),
            // then credit the other party; if that credit fails, refund the debit. Nothing vanishes.
            StablePlayerId payer = default;
            StablePlayerId payee = default;
            long settledAmount = 0;
            // Gold settles only when the config switch is on and the contract has a non-zero gold
            // amount. Otherwise the contract completes with no gold moved.
            bool settle = EconomyPlugin.AutoSettleContractGold.Value && record.GoldAmount.HasValue && record.GoldAmount.Value != 0;
            if (settle)
            {
                // Filtering decides from the record which party pays and which is paid.
                Filtering.ResolveContractGoldParties(record, out string payerValue, out string payeeValue);
                payer = StablePlayerId.FromPersistedString(payerValue);
                payee = StablePlayerId.FromPersistedString(payeeValue);
                settledAmount = record.GoldAmount.Value;

                // The debit happens first, so a payer who is short stops the settlement before
                // anyone is credited. Each leg passes its own string built from the contract id
                // with a -debit, -credit or -refund suffix.
                if (!TryApplyDelta(payer, -settledAmount, $"ContractSettlement:{record.ContractId}", record.ContractId + "-debit",
                        out _, out string debitError))
                {
                    // Any debit failure is reported as insufficient gold, and debitError is not
                    // shown. Nothing has been saved, so the contract stays FulfillClaimed and can
                    // be confirmed again or disputed.
                    ReplyResult(actor, "ConfirmContractResult", false,
                        $"Cannot settle: {NameOf(payer)} has insufficient gold. Contract stays claimed - {NameOf(payer)} needs more gold, or dispute it.");
                    return;
                }
                // This credit runs only after a successful debit, which is why its failure below
                // must reverse the debit.
                if (!TryApplyDelta(payee, settledAmount, $"ContractSettlement:{record.ContractId}", record.ContractId + "-credit",
                        out _, out string creditError))
                {
                    // Refund - money must not vanish or appear.
                    bool refunded = TryApplyDelta(payer, settledAmount, $"ContractSettlement:{record.ContractId} refund (credit failed)", record.ContractId + "-refund",
                        out _, out string refundError);
                    // The log line records both the credit error and whether the refund worked, so
                    // a failed refund can be corrected by hand with a grant.
                    Log?.LogError($"[Economy] Contract {record.ContractId} gold credit to {payee} failed after a successful debit from {payer}: {creditError}. "
                        + $"Refund {(refunded ? "applied." : "ALSO FAILED: " + refundError + " - needs manual /economy grant.")}");
                    // The status has not changed, so the confirm can be tried again.
                    ReplyResult(actor, "ConfirmContractResult", false, "Settlement failed and was rolled back. Try again.");
                    return;
                }
            }

            // The status becomes Completed only after the settlement steps have succeeded or been
            // skipped.
            record.Status = "Completed";
            // When gold settled, the amount is written into the history note.
            AppendHistory(record, "Confirmed", actor, settle ? $"gold settled: {settledAmount}" : string.Empty);
            if (!SaveTransition(record, actor, "ConfirmContractResult")) return;

            // Events are published only after a successful save; the gold event is added only when
            // settlement ran.
            NorvetecCore.Events.Publish(new ContractCompletedEvent("Economy", record.ContractId));
            if (settle)
                NorvetecCore.Events.Publish(new ContractGoldSettledEvent("Economy", record.ContractId, payer, payee, settledAmount));

            // The notice wording depends on whether gold settled here or the parties still have to
            // settle up themselves.
            NotifyParty(OtherParty(record, actor).Value,
                $"{NameOf(actor)} confirmed contract {ShortId(record.ContractId)} - completed.{(settle ? $" {settledAmount} gold settled." : " Settle up if you have not already.")}");
            ReplyResult(actor, "ConfirmContractResult", true, string.Empty);
        }

        private static void OnDisputeContract(MessageEnvelope envelope)
        {
            if (!IsServerAuthority()) return;
            StablePlayerId actor = envelope.SenderId;
            if (!actor.IsValid) return;

            if (!TryReadSingleString(envelope.PayloadBytes, out string raw, out _) || string.IsNullOrWhiteSpace(raw))
            {
                ReplyResult(actor, "DisputeContractResult", false, "Usage: /contract dispute <id> <reason>.");
                return;
            }
            // The input is split into at most two parts, the id and the rest. For example, "ab12
            // late delivery" gives ["ab12", "late delivery"], so the reason keeps its spaces.
            string[] parts = raw.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2)
            {
                ReplyResult(actor, "DisputeContractResult", false, "A dispute needs a reason: /contract dispute <id> <reason>.");
                return;
            }
            if (!LoadPartyContract(actor, parts[0], "DisputeContractResult", out ContractRecord record)) return;

            // Filtering decides which statuses may move to Disputed; the reply tells the player
            // Open or claimed ones can.
            if (!Filtering.IsLegalContractTransition(record.Status, "Disputed"))
            {
                ReplyResult(actor, "DisputeContractResult", false,
                    $"Only an Open or claimed contract can be disputed (this one is {record.Status}).");
                return;
            }

            // The reason is trimmed, then checked against the configured field length.
            string reason = parts[1].Trim();
            if (!Filtering.IsWithinLength(reason, EconomyPlugin.MaxContractFieldLength.Value))
            {
                ReplyResult(actor, "DisputeContractResult", false, $"Reason is too long (max {EconomyPlugin.MaxContractFieldLength.Value} characters).");
                return;
            }

            // DisputeReason is stored on the record and is sent in the contract detail reply.
            record.Status = "Disputed";
            record.DisputeReason = reason;
            AppendHistory(record, "Disputed", actor, reason);
            if (!SaveTransition(record, actor, "DisputeContractResult")) return;

            Log?.LogWarning($"[Economy] Contract {record.ContractId} DISPUTED by {actor}: {reason}");
            NorvetecCore.Events.Publish(new ContractDisputedEvent("Economy", record.ContractId, actor));
            // The other party is told the contract now waits on an admin, because OnRuleContract
            // acts only on Disputed contracts.
            NotifyParty(OtherParty(record, actor).Value,
                $"{NameOf(actor)} disputed contract {ShortId(record.ContractId)} - it is frozen until an admin rules. Reason: {reason}");
            ReplyResult(actor, "DisputeContractResult", true, string.Empty);
        }

        private static void OnCancelContract(MessageEnvelope envelope)
        {
            if (!IsServerAuthority()) return;
            StablePlayerId actor = envelope.SenderId;
            if (!actor.IsValid) return;

            if (!TryReadSingleString(envelope.PayloadBytes, out string query, out _)) query = null;
            if (!LoadPartyContract(actor, query, "CancelContractResult", out ContractRecord record)) return;

            // Filtering decides whether a party may cancel from the current status; the reply says
            // disputed contracts need a ruling.
            if (!Filtering.IsLegalContractTransition(record.Status, "Cancelled"))
            {
                ReplyResult(actor, "CancelContractResult", false,
                    $"Only an Open or claimed contract can be cancelled by a party (this one is {record.Status}). Disputed contracts need an admin ruling.");
                return;
            }

            // The status is set first so it is saved together with the history entry.
            record.Status = "Cancelled";
            AppendHistory(record, "Cancelled", actor, string.Empty);
            if (!SaveTransition(record, actor, "CancelContractResult")) return;

            // The event goes out after the save and before the other party is notified.
            NorvetecCore.Events.Publish(new ContractCancelledEvent("Economy", record.ContractId));
            NotifyParty(OtherParty(record, actor).Value, $"{NameOf(actor)} cancelled contract {ShortId(record.ContractId)}.");
            ReplyResult(actor, "CancelContractResult", true, string.Empty);
        }

        // Admin resolution of a disputed contract.
        private static void OnRuleContract(MessageEnvelope envelope)
        {
            if (!IsServerAuthority()) return;
            StablePlayerId actor = envelope.SenderId;
            if (!actor.IsValid) return;

            // Admin authorization is checked before any parsing, and its error text is sent back
            // as it is.
            if (!TryAuthorizeAdmin(actor, out string error))
            {
                ReplyResult(actor, "RuleContractResult", false, error);
                return;
            }
            if (!TryReadSingleString(envelope.PayloadBytes, out string raw, out _) || string.IsNullOrWhiteSpace(raw))
            {
                ReplyResult(actor, "RuleContractResult", false, "Usage: /contract rule <id> <complete|cancel> <note>.");
                return;
            }
            // The input is split into at most three parts, so the note keeps its spaces. For
            // example, "ab12 cancel no proof given" gives ["ab12", "cancel", "no proof given"].
            string[] parts = raw.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 3)
            {
                ReplyResult(actor, "RuleContractResult", false, "Usage: /contract rule <id> <complete|cancel> <note>.");
                return;
            }
            // An admin does not need to be a party, so TryFindContract is used directly instead of
            // LoadPartyContract.
            if (!TryFindContract(parts[0], out ContractRecord record, out bool ambiguous))
            {
                ReplyResult(actor, "RuleContractResult", false,
                    ambiguous ? "More than one contract matches - use more of the id." : "No such contract.");
                return;
            }
            // An expired contract cannot be ruled on, even if it was Disputed.
            if (!EnsureLive(record))
            {
                ReplyResult(actor, "RuleContractResult", false, "That contract already expired.");
                return;
            }
            if (!string.Equals(record.Status, "Disputed", StringComparison.Ordinal))
            {
                ReplyResult(actor, "RuleContractResult", false, $"Only a Disputed contract can be ruled on (this one is {record.Status}).");
                return;
            }

            // The outcome is lower-cased, so complete/completed and cancel/cancelled are accepted
            // in any case.
            string outcome = parts[1].Trim().ToLowerInvariant();
            bool complete;
            if (outcome == "complete" || outcome == "completed") complete = true;
            else if (outcome == "cancel" || outcome == "cancelled") complete = false;
            else
            {
                ReplyResult(actor, "RuleContractResult", false, "Outcome must be complete or cancel.");
                return;
            }

            string note = parts[2].Trim();
            // The note must be non-empty after trimming and must fit the configured field length.
            if (note.Length == 0 || !Filtering.IsWithinLength(note, EconomyPlugin.MaxContractFieldLength.Value))
            {
                ReplyResult(actor, "RuleContractResult", false, $"A ruling needs a note (max {EconomyPlugin.MaxContractFieldLength.Value} characters).");
                return;
            }

            // The ruling is a record, not a gold move - gold never settles at cancel either (it was
            // never held anywhere; settlement only happens on a normal confirm).
            record.Status = complete ? "Completed" : "Cancelled";
            // The ruling note and the ruling admin's id are stored, and the note is sent in the
            // detail reply.
            record.ResolutionNote = note;
            record.ResolvedByPlayerIdValue = actor.Value;
            AppendHistory(record, "Ruled", actor, (complete ? "completed: " : "cancelled: ") + note);
            if (!SaveTransition(record, actor, "RuleContractResult")) return;

            Log?.LogWarning($"[Economy] Contract {record.ContractId} RULED {record.Status} by {actor}: {note}");
            // A ContractResolvedEvent always goes out, followed by the matching completed or
            // cancelled event, so listeners of those events also see admin outcomes.
            NorvetecCore.Events.Publish(new ContractResolvedEvent("Economy", record.ContractId, record.Status));
            if (complete)
                NorvetecCore.Events.Publish(new ContractCompletedEvent("Economy", record.ContractId));
            else
                NorvetecCore.Events.Publish(new ContractCancelledEvent("Economy", record.ContractId));
            // Both parties are notified because the ruling admin need not be either of them.
            NotifyParty(record.ProposerPlayerIdValue, $"Admin ruling on contract {ShortId(record.ContractId)}: {record.Status}. {note}");
            NotifyParty(record.TargetPlayerIdValue,   $"Admin ruling on contract {ShortId(record.ContractId)}: {record.Status}. {note}");
            ReplyResult(actor, "RuleContractResult", true, string.Empty);
        }

        // ---- client: replies --------------------------------------------------------------------

        private static void OnPendingContractsResult(MessageEnvelope envelope)
        {
            // A dedicated server prints nothing. When ZNet.instance is null, the reply is still
            // printed.
            if (ZNet.instance != null && ZNet.instance.IsDedicated()) return;
            try
            {
                // A null payload is replaced by an empty array so the reader can still be built;
                // any read failure falls to the catch.
                ZPackage reader = new ZPackage(envelope.PayloadBytes ?? Array.Empty<byte>());
                // The count is the one the server capped at 20, and each record is read as seven
                // strings in the server's order.
                int count = reader.ReadInt();
                if (count == 0)
                {
                    Print("No pending contract proposals. Propose with /contract propose.");
                    return;
                }
                Print($"=== Contract proposals ({count}) ===");
                for (int i = 0; i < count; i++)
                {
                    string id = reader.ReadString();
                    string direction = reader.ReadString();
                    string other = reader.ReadString();
                    string give = reader.ReadString();
                    string get = reader.ReadString();
                    string gold = reader.ReadString();
                    string hours = reader.ReadString();
                    // Direction "in" shows "from <name>", and anything else shows "to <name>".
                    string offer = $"[{ShortId(id)}] {(direction == "in" ? "from " + other : "to " + other)}: give {give} / get {get}";
                    if (!string.IsNullOrEmpty(gold)) offer += $" ({gold} gold)";
                    offer += $" - expires in {hours}h";
                    // Accept and decline hints are added only to incoming offers, since only the
                    // target can answer one.
                    if (direction == "in") offer += $" - /contract accept {ShortId(id)} | /contract decline {ShortId(id)}";
                    Print(offer);
                }
            }
            catch (Exception)
            {
                PrintError("Server reply was unreadable.");
            }
        }

        private static void OnContractsResult(MessageEnvelope envelope)
        {
            if (ZNet.instance != null && ZNet.instance.IsDedicated()) return;
            try
            {
                ZPackage reader = new ZPackage(envelope.PayloadBytes ?? Array.Empty<byte>());
                // Each record here is five strings, matching the RequestContracts reply.
                int count = reader.ReadInt();
                if (count == 0)
                {
                    // The default list hides finished contracts, so an empty list points the
                    // player to "list all".
                    Print("No contracts. See /contract list all for finished ones.");
                    return;
                }
                Print($"=== Contracts ({count}) ===");
                for (int i = 0; i < count; i++)
                {
                    string id = reader.ReadString();
                    string status = reader.ReadString();
                    string other = reader.ReadString();
                    string give = reader.ReadString();
                    string get = reader.ReadString();
                    Print($"[{ShortId(id)}] {status} with {other}: give {give} / get {get}");
                }
            }
            catch (Exception)
            {
                PrintError("Server reply was unreadable.");
            }
        }

        private static void OnContractDetailResult(MessageEnvelope envelope)
        {
            if (ZNet.instance != null && ZNet.instance.IsDedicated()) return;
            // A refusal comes in ReplyResult's layout, led by ok=false; a detail reply leads with the contract id.
            if (TryReadSimpleResult(envelope.PayloadBytes, out bool ok, out string refusal, out _) && !ok) { PrintError(refusal); return; }
            try
            {
                ZPackage reader = new ZPackage(envelope.PayloadBytes ?? Array.Empty<byte>());
                string id = reader.ReadString();
                string status = reader.ReadString();
                string proposer = reader.ReadString();
                string target = reader.ReadString();
                string give = reader.ReadString();
                string get = reader.ReadString();
                string gold = reader.ReadString();
                string created = reader.ReadString();
                string expires = reader.ReadString();
                string dispute = reader.ReadString();
                string ruling = reader.ReadString();
                Print($"=== Contract {ShortId(id)} [{status}] ===");
                Print($"{proposer} <-> {target}");
                Print($"Give: {give}");
                Print($"Get: {get}");
                if (!string.IsNullOrEmpty(gold)) Print($"Gold: {gold}");
                Print($"Opened: {created} | Expires: {expires}");
                if (!string.IsNullOrEmpty(dispute)) Print($"Dispute: {dispute}");
                if (!string.IsNullOrEmpty(ruling)) Print($"Ruling: {ruling}");
                // The history count follows the eleven header strings, and each entry is four
                // strings.
                int historyCount = reader.ReadInt();
                if (historyCount > 0) Print("--- history ---");
                for (int i = 0; i < historyCount; i++)
                {
                    string at = reader.ReadString();
                    string kind = reader.ReadString();
                    string actor = reader.ReadString();
                    string note = reader.ReadString();
                    // Each history line reads "time kind (actor)", and ": note" is added only when
                    // the note is non-empty.
                    string line = $"{at} {kind} ({actor})";
                    if (!string.IsNullOrEmpty(note)) line += $": {note}";
                    Print(line);
                }
            }
            catch (Exception)
            {
                PrintError("Server reply was unreadable.");
            }
        }

        private static void OnContractNotice(MessageEnvelope envelope)
        {
            if (ZNet.instance != null && ZNet.instance.IsDedicated()) return;
            // An unreadable or empty notice is dropped without printing anything.
            if (!TryReadSingleString(envelope.PayloadBytes, out string message, out _) || string.IsNullOrEmpty(message)) return;
            Print(message);
        }

        // ---- console entry points -------------------------------------------------------------

        public static void HandleContractCommand(string[] args)
        {
            // The subcommand is args[1]; with fewer than two arguments the help text is printed.
            if (args == null || args.Length < 2) { PrintContractHelp(); return; }
            // The subcommand is lower-cased, so any casing works; the arguments after it are
            // passed on unchanged.
            string sub = args[1].ToLowerInvariant();
            switch (sub)
            {
                case "propose":
                    HandleContractPropose(args);
                    break;
                case "accept":
                    HandleContractRespond(args, true);
                    break;
                case "decline":
                    HandleContractRespond(args, false);
                    break;
                case "withdraw":
                    // Withdraw uses the shared single-id path under the WithdrawContract message
                    // type.
                    HandleContractIdOnly(args, "WithdrawContract", "Usage: /contract withdraw <proposal-id> (id from /contract pending).", false);
                    break;
                case "pending":
                    // Pending has no argument and sends an encoded empty string.
                    SendToServer("PendingContracts", EncodeSingleString(string.Empty));
                    break;
                case "list":
                    // List is the one single-id call given no usage text and a true flag; per the
                    // help text its argument (a status, "all" or nothing) is optional.
                    HandleContractIdOnly(args, "RequestContracts", null, true);
                    break;
                case "show":
                    HandleContractIdOnly(args, "ContractDetail", "Usage: /contract show <id> (id from /contract list).", false);
                    break;
                case "claim":
                    HandleContractIdOnly(args, "ClaimContract", "Usage: /contract claim <id>.", false);
                    break;
                case "confirm":
                    HandleContractIdOnly(args, "ConfirmContract", "Usage: /contract confirm <id>.", false);
                    break;
                case "dispute":
                    // Dispute and rule have their own handlers because they carry words after the
                    // id.
                    HandleContractDispute(args);
                    break;
                case "cancel":
                    HandleContractIdOnly(args, "CancelContract", "Usage: /contract cancel <id>.", false);
                    break;
                case "rule":
                    HandleContractRule(args);
                    break;
                case "help":
                    PrintContractHelp();
                    break;
                default:
                    Print($"Unknown /contract subcommand '{sub}'. Type /contract help.");
                    break;
            }
        }

        private static void PrintContractHelp()
        {
            // This help text is the command syntax the server-side parsers expect.
            Print("/contract propose <player> <give> get:<get> [gold:<n>] [hours:<n>]");
            Print("/contract pending | accept <id> | decline <id> | withdraw <id>");
            Print("/contract list [status|all] | show <id>");
            Print("/contract claim <id> | confirm <id> | dispute <id> <reason> | cancel <id>");
            Print("/contract rule <id> <complete|cancel> <note>  (admin, disputes only)");
        }

        private static void HandleContractPropose(string[] args)
        {
            // Five tokens is the least a proposal can have: the command, propose, player, give and
            // a get: term. For example, "/contract propose Ann 10wood get:5iron" has five.
            if (args.Length < 5)
            {
                Print("Usage: /contract propose <player> <give> get:<get> [gold:<n>] [hours:<n>]");
                return;
            }
            // Everything after the subcommand is joined with single spaces and parsed on the
            // server, so the original spacing is lost.
            SendToServer("ProposeContract", EncodeSingleString(string.Join(" ", args.Skip(2))));
        }

        private static void HandleContractRespond(string[] args, bool accept)
        {
            // The proposal id must be present at args[2].
            if (args.Length < 3)
            {
                Print($"Usage: /contract {(accept ? "accept" : "decline")} <id> (id from /contract pending).");
                return;
            }
            // The answer goes as a second string, "1" to accept and "0" to decline.
            SendToServer("RespondContract", EncodeTwoStrings(args[2], accept ? "1" : "0"));
        }
    }
}
