/*
 * Runs a server-authoritative Treasury withdrawal as a three-message handshake, and declares the
 * event types the economy plugin publishes. The server checks a withdraw request and debits the
 * Treasury's ledger at once. It records a pending transaction under a fresh GUID and sends that id
 * and the amount to the requesting client. The client tries to put the Coins into the local
 * inventory and reports back whether it worked. The server then publishes withdraw events, or
 * credits the amount back to the ledger. The pending-transaction dictionary is the only state
 * shared between the request handler and the confirm handler.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Norvetec.Core;
using Norvetec.Core.Events;
using Norvetec.Core.Identity;
using Norvetec.Core.Locations;
using Norvetec.Core.Networking;
using Norvetec.Economy.Data;
using UnityEngine;

namespace Norvetec.Economy
{
    public static partial class EconomyService
    {
        /// <summary>
        /// Holds a contract offer's terms. Gold is a nullable long, so an offer can carry no gold
        /// amount at all, unlike the other numeric fields.
        /// </summary>
        private sealed class ContractOfferPayload
        {
            public string Give;
            public string Get;
            public long? Gold;
            public string GoldDirection;
            public int ExpiryDays;
        }

        private sealed class PropertySaleOfferPayload
        {
            public string LocationId;
            public long Price;
        }

        /// <summary>
        /// EndsAtUtc is nullable, so a rental offer need not have an end time.
        /// </summary>
        private sealed class RentalOfferPayload
        {
            public string LocationId;
            public long RentAmountPerPeriod;
            public int PeriodDays;
            public DateTime? EndsAtUtc;
        }

        /// <summary>
        /// Server handler for a client's withdraw request. Each check that fails sends a failed
        /// TreasuryWithdrawResult to the sender and stops. The input checks run before the Treasury
        /// is loaded, so a bad request never touches the store. No Coins move here: the client
        /// receives them later, in OnTreasuryWithdrawApply.
        /// </summary>
        private static void OnTreasuryWithdrawRequest(MessageEnvelope envelope)
        {
            // On a peer without server authority the message is ignored without a reply.
            if (!IsServerAuthority())
            {
                return;
            }

            // An invalid sender gets no reply, because there is no identity to reply to.
            var actor = envelope.SenderId;
            if (!actor.IsValid)
            {
                return;
            }

            var decodeError = string.Empty;
            // The decode error text goes back to the sender unchanged.
            if (!TryReadIdAndAmount(envelope.PayloadBytes, out var treasuryId, out var amount, out decodeError))
            {
                ReplyResult(actor, "TreasuryWithdrawResult", false, decodeError, string.Empty);
                return;
            }

            if (amount <= 0)
            {
                ReplyResult(actor, "TreasuryWithdrawResult", false, "Amount must be positive.", string.Empty);
                return;
            }

            // The per-action cap is a strict greater-than test. With a limit of 1000, a request
            // for 1000 passes and 1001 is refused.
            if (amount > EconomyPlugin.MaxTreasuryTransactionAmount.Value)
            {
                ReplyResult(actor, "TreasuryWithdrawResult", false,
                    "Amount exceeds the per-action limit (" + EconomyPlugin.MaxTreasuryTransactionAmount.Value + ").",
                    string.Empty);
                return;
            }

            var record = EconomyStores.Treasuries.Load(treasuryId);
            if (record == null)
            {
                ReplyResult(actor, "TreasuryWithdrawResult", false, "This Treasury no longer exists.", string.Empty);
                return;
            }

            // If CanWithdraw refuses without giving a reason, the reply falls back to "Access
            // denied.".
            if (!CanWithdraw(record, actor, out var denyReason))
            {
                ReplyResult(actor, "TreasuryWithdrawResult", false, denyReason ?? "Access denied.", string.Empty);
                return;
            }

            // Reuses denyReason, so the proximity check's own message replaces any earlier value.
            if (!CheckProximity(record, actor, out denyReason))
            {
                ReplyResult(actor, "TreasuryWithdrawResult", false, denyReason, string.Empty);
                return;
            }

            // Sums what this Treasury has already given out today and adds the new amount. With a
            // daily limit of 5000 and 4200 already withdrawn, 800 is allowed (exactly 5000) and
            // 900 is refused (5100).
            var alreadyWithdrawn = TodayWithdrawnTotal(treasuryId);
            if (alreadyWithdrawn + amount > EconomyPlugin.MaxTreasuryWithdrawalPerDay.Value)
            {
                ReplyResult(actor, "TreasuryWithdrawResult", false,
                    "That would exceed this Treasury's daily withdrawal limit (" +
                    EconomyPlugin.MaxTreasuryWithdrawalPerDay.Value + "; " + alreadyWithdrawn +
                    " already withdrawn today).",
                    string.Empty);
                return;
            }

            // All ledger changes for this withdrawal use this key. The confirm handler reads it
            // again from the pending record to tell guild-owned from player-owned Treasuries.
            var ownerKey = LedgerOwnerKey(record);

            // Debit the treasury first: if the coins can't be delivered the Confirm handler reverts
            // this debit, so the gold is never lost by a failed delivery.
            var txnId = Guid.NewGuid().ToString("N");
            // Applies a negative delta tagged with the Treasury id and the new txnId. If the
            // ledger refuses, for example for lack of funds, no pending entry is created and the
            // sender gets the ledger's error.
            if (!TryApplyDelta(ownerKey, -amount, "TreasuryWithdraw:" + treasuryId, txnId, out _, out var applyTxnError))
            {
                ReplyResult(actor, "TreasuryWithdrawResult", false, applyTxnError, string.Empty);
                return;
            }

            // Old entries are pruned before the new one is added, so the dictionary does not keep
            // growing with abandoned transactions.
            PrunePendingTreasuryTxns();
            // The pending record keeps the owner key, actor and amount. The confirm handler relies
            // on these, not on anything the client sends back, to publish events or revert.
            _pendingTreasuryTxns[txnId] = new PendingTreasuryTxn
            {
                OwnerKey = ownerKey,
                TreasuryId = treasuryId,
                ActorId = actor,
                Amount = amount,
                IsWithdraw = true,
                RequestedAtUtc = DateTime.UtcNow,
            };

            // The id slot carries the txnId rather than the Treasury id. The client echoes it back
            // unchanged, and that is how the confirm handler finds the pending record.
            var applyEnvelope = new MessageEnvelope
            {
                ProtocolVersion = 1,
                Category = "Economy",
                MessageType = "TreasuryWithdrawApply",
                SenderId = actor,
                SequenceNumber = 0,
                PayloadBytes = EncodeIdAndAmount(txnId, amount),
            };
            // A peer of 0 means no connection was found for the actor. The method logs and
            // returns. At that point the debit has already been applied and the pending entry
            // stays in the dictionary.
            var peer = FindPeerForPlayer(actor);
            if (peer == 0)
            {
                if (Log != null)
                {
                    Log.LogWarning("[Economy] " + actor + " disconnected before Treasury withdraw apply could be sent (transaction " + txnId + ").");
                }
                return;
            }

            NorvetecCore.Transport.Send(peer, applyEnvelope);
        }

        /// <summary>
        /// Client handler for the apply message. A dedicated server has no local player to receive
        /// Coins, so it returns at once. A payload that cannot be decoded is dropped without a
        /// confirm.
        /// </summary>
        private static void OnTreasuryWithdrawApply(MessageEnvelope envelope)
        {
            if (ZNet.instance != null && ZNet.instance.IsDedicated())
            {
                return;
            }

            var decodeError = string.Empty;
            if (!TryReadIdAndAmount(envelope.PayloadBytes, out var txnId, out var amount, out decodeError))
            {
                return;
            }

            // A confirm is sent whether or not the Coins were added, so the server learns either
            // outcome.
            var delivered = TryAddCoinsToLocalInventory(amount);
            SendToServerRaw("TreasuryWithdrawConfirm", EncodeIdAndBool(txnId, delivered));
            if (!delivered)
            {
                PrintError("Withdraw failed: not enough inventory space for " + amount + " Coins.");
            }
        }

        /// <summary>
        /// Server handler that finishes a withdrawal. A confirm is ignored without a reply when the
        /// txnId is unknown, when it comes from a different sender than the requester, or when the
        /// pending entry is not a withdrawal.
        /// </summary>
        private static void OnTreasuryWithdrawConfirm(MessageEnvelope envelope)
        {
            if (!IsServerAuthority())
            {
                return;
            }

            var actor = envelope.SenderId;
            string txnId;
            bool delivered;
            string decodeError;
            if (!TryReadIdAndBool(envelope.PayloadBytes, out txnId, out delivered, out decodeError))
            {
                return;
            }

            if (!_pendingTreasuryTxns.TryGetValue(txnId, out var pending) || !pending.ActorId.Equals(actor) || !pending.IsWithdraw)
            {
                return;
            }

            // The entry is removed before either branch runs. A second confirm for the same txnId
            // therefore finds nothing and cannot publish twice or revert twice.
            _pendingTreasuryTxns.Remove(txnId);
            if (delivered)
            {
                // The owner kind is worked out from the stored ledger key.
                var ownerKind = GuildTreasuryOwnerKey.IsGuildKey(pending.OwnerKey) ? "Guild" : "Player";
                // The withdraw event gets the full ledger key as its owner value. The relay event
                // below gets the id with the owner kind stripped by BareOwnerId.
                NorvetecCore.Events.Publish(new TreasuryWithdrawnEvent("Economy", pending.TreasuryId, ownerKind, pending.OwnerKey, actor, pending.Amount));
                // The balance is read after the debit, so the relay event reports what the
                // Treasury holds after this withdrawal.
                var balance = GetBalance(pending.OwnerKey);
                NorvetecCore.Events.Publish(new TreasuryActivityRelayEvent(
                    "Economy", pending.TreasuryId, ownerKind, BareOwnerId(pending.OwnerKey, ownerKind), actor, pending.Amount, true, balance));
                ReplyResult(actor, "TreasuryWithdrawResult", true, "Withdrew " + pending.Amount + " gold.", string.Empty);
            }
            else
            {
                // Revert the debit so the gold is never lost.
                // The revert uses its own transaction id (txn id plus "-revert"), so the ledger
                // sees it as a separate entry from the original debit.
                if (!TryApplyDelta(pending.OwnerKey, pending.Amount, "TreasuryWithdrawRevert:" + txnId, txnId + "-revert", out _, out var revertError))
                {
                    Log?.LogError("[Economy] Treasury withdraw " + txnId + " could not be reverted for " + pending.OwnerKey + ": " + revertError);
                    ReplyResult(actor, "TreasuryWithdrawResult", false, "Withdraw failed - the Coins did not fit, and the gold could not be returned to the Treasury's ledger: " + revertError, string.Empty);
                    return;
                }
                ReplyResult(actor, "TreasuryWithdrawResult", false, "Withdraw failed - the Coins did not fit, so the gold was returned.", string.Empty);
            }
        }

        /// <summary>The Coins prefab's ItemDrop.</summary>
        private static ItemDrop ResolveCoinItemDrop()
        {
            // Returns null when the object database is not loaded yet. Callers treat a null result
            // as failure.
            if (ObjectDB.instance == null) return null;
            var coin = ObjectDB.instance.GetItemPrefab(EconomyPlugin.CurrencyItemPrefab.Value);
            return coin != null ? coin.GetComponent<ItemDrop>() : null;
        }

        /// <summary>Removes <paramref name="amount"/> Coins from the local player's inventory (deposit apply). False if the player lacks them.</summary>
        private static bool TryRemoveCoinsFromLocalInventory(long amount)
        {
            try
            {
                // Amounts above int.MaxValue are refused because the inventory calls take an int
                // count.
                if (Player.m_localPlayer == null || amount <= 0 || amount > int.MaxValue) return false;
                var coin = ResolveCoinItemDrop();
                if (coin == null || coin.m_itemData == null || coin.m_itemData.m_shared == null) return false;
                var coinName = coin.m_itemData.m_shared.m_name;
                var inventory = Player.m_localPlayer.GetInventory();
                // Counts the Coins first and removes them only when there are enough, so a short
                // inventory is left unchanged.
                if (inventory.CountItems(coinName, -1, false) < amount) return false;
                inventory.RemoveItem(coinName, (int)amount, -1, false);
                return true;
            }
            catch (Exception ex)
            {
                if (Log != null) Log.LogWarning("[Economy] Local Coins removal failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>Adds <paramref name="amount"/> Coins to the local player's inventory (withdraw apply). False if no room.</summary>
        private static bool TryAddCoinsToLocalInventory(long amount)
        {
            try
            {
                // The same guards as the removal path: a local player, and an amount from 1 to
                // int.MaxValue, so the cast to int below cannot overflow.
                if (Player.m_localPlayer == null || amount <= 0 || amount > int.MaxValue) return false;
                var coin = ResolveCoinItemDrop();
                if (coin == null || coin.m_itemData == null || coin.m_itemData.m_shared == null) return false;
                var coinGo = coin.gameObject;
                // Clamped to at least 1, so a stack size of zero cannot make the loop below spin
                // forever.
                var maxStack = Math.Max(1, coin.m_itemData.m_shared.m_maxStackSize);
                var inventory = Player.m_localPlayer.GetInventory();
                var remaining = (int)amount;
                var added = 0;
                // Adds in full stacks, then a remainder. For 250 Coins with a stack size of 100,
                // it tries 100, 100, then 50. If the third stack does not fit, added is 200 and
                // those 200 are removed again.
                while (remaining > 0)
                {
                    var stackCount = Math.Min(remaining, maxStack);
                    // The loop stops at the first stack that cannot be placed. If it stops early,
                    // remaining stays positive and the rollback below runs.
                    if (!inventory.CanAddItem(coinGo, stackCount) || !inventory.AddItem(coinGo, stackCount)) break;
                    added += stackCount;
                    remaining -= stackCount;
                }

                if (remaining <= 0) return true;
                // Rollback the partial add so no Coins are duplicated or left dangling in the inventory.
                if (added > 0) inventory.RemoveItem(coin.m_itemData.m_shared.m_name, added, -1, false);
                return false;
            }
            catch (Exception ex)
            {
                if (Log != null) Log.LogWarning("[Economy] Local Coins add failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>Client-only fire-and-forget send (no pending request).</summary>
        private static void SendToServerRaw(string messageType, byte[] payload)
        {
            // Without a valid local identity nothing is sent and no error is raised.
            var localId = ResolveLocalIdentity();
            if (!localId.IsValid)
            {
                return;
            }
            var envelope = new MessageEnvelope
            {
                ProtocolVersion = 1,
                Category = "Economy",
                MessageType = messageType,
                SenderId = localId,
                SequenceNumber = 0,
                PayloadBytes = payload,
            };
            // Unlike SendToServer, this builds the envelope directly and registers no pending
            // request.
            NorvetecCore.Transport.SendToServer(envelope);
        }

        internal static void RequestTreasuryBalance(string treasuryId)
        {
            // Client-side entry points. Each encodes its arguments and sends a request message to
            // the server. The withdraw request is handled by OnTreasuryWithdrawRequest above.
            SendToServer("RequestTreasuryBalance", EncodeSingleString(treasuryId), null);
        }

        internal static void RequestTreasuryDeposit(string treasuryId, long amount)
        {
            SendToServer("TreasuryDepositRequest", EncodeIdAndAmount(treasuryId, amount), null);
        }

        internal static void RequestTreasuryWithdraw(string treasuryId, long amount)
        {
            SendToServer("TreasuryWithdrawRequest", EncodeIdAndAmount(treasuryId, amount), null);
        }

        // ==================== Treasury deposit/withdraw (server-authoritative custom ledger) ====================

        /// <summary>Pending treasury deposit/withdraw transactions awaiting the actor client's confirmation, keyed by
        /// a GUID txn id (server-side, transient).</summary>
        private sealed class PendingTreasuryTxn
        {
            /// <summary>
            /// The ledger key that was debited, and the key the revert credits.
            /// </summary>
            public string OwnerKey;
            public string TreasuryId;
            /// <summary>
            /// Compared with the confirm's sender, so only the requester can complete the
            /// transaction.
            /// </summary>
            public StablePlayerId ActorId;
            public long Amount;
            /// <summary>
            /// Confirm handlers check this flag, so a withdraw confirm cannot complete a deposit
            /// entry with the same id.
            /// </summary>
            public bool IsWithdraw;
            /// <summary>
            /// Set when the entry is created, at the time of the withdraw request.
            /// </summary>
            public DateTime RequestedAtUtc;
        }

        /// <summary>
        /// Static and shared by the request and confirm handlers. Each entry lives from a
        /// successful debit until its confirm arrives or it is pruned.
        /// </summary>
        private static readonly Dictionary<string, PendingTreasuryTxn> _pendingTreasuryTxns =
            new Dictionary<string, PendingTreasuryTxn>();
        /// <summary>
        /// A fixed two-minute span.
        /// </summary>
        private static readonly TimeSpan PendingTreasuryTxnTimeout = TimeSpan.FromMinutes(2);
    }

    // ==================== Economy plugin event contracts ====================

    // ---- Marketplace ----
    public class MarketListingCreatedEvent : NorvetecEventBase
    {
        /// <summary>
        /// The constructor copies each argument into a property with a private setter. An event's
        /// data cannot change after it is built, and the same holds for each event type below.
        /// </summary>
        public MarketListingCreatedEvent(string sourcePlugin, string listingId, StablePlayerId ownerId, string guildId, string locationId) : base(sourcePlugin)
        {
            ListingId = listingId;
            OwnerId = ownerId;
            GuildId = guildId;
            LocationId = locationId;
        }

        public string ListingId { get; private set; }

        public StablePlayerId OwnerId { get; private set; }

        public string GuildId { get; private set; }

        public string LocationId { get; private set; }
    }

    public class MarketListingUpdatedEvent : NorvetecEventBase
    {
        public MarketListingUpdatedEvent(string sourcePlugin, string listingId, StablePlayerId ownerId) : base(sourcePlugin)
        {
            ListingId = listingId;
            OwnerId = ownerId;
        }

        public string ListingId { get; private set; }

        public StablePlayerId OwnerId { get; private set; }
    }

    public class MarketListingRemovedEvent : NorvetecEventBase
    {
        public MarketListingRemovedEvent(string sourcePlugin, string listingId, StablePlayerId ownerId) : base(sourcePlugin)
        {
            ListingId = listingId;
            OwnerId = ownerId;
        }

        public string ListingId { get; private set; }

        public StablePlayerId OwnerId { get; private set; }
    }

    public class WantedOrderCreatedEvent : NorvetecEventBase
    {
        /// <summary>
        /// GuildId is stored alongside BuyerId, so the order can be tied to a guild as well as to a
        /// player.
        /// </summary>
        public WantedOrderCreatedEvent(string sourcePlugin, string orderId, StablePlayerId buyerId, string guildId) : base(sourcePlugin)
        {
            OrderId = orderId;
            BuyerId = buyerId;
            GuildId = guildId;
        }

        public string OrderId { get; private set; }

        public StablePlayerId BuyerId { get; private set; }

        public string GuildId { get; private set; }
    }

    public class WantedOrderCancelledEvent : NorvetecEventBase
    {
        public WantedOrderCancelledEvent(string sourcePlugin, string orderId, StablePlayerId buyerId) : base(sourcePlugin)
        {
            OrderId = orderId;
            BuyerId = buyerId;
        }

        public string OrderId { get; private set; }

        public StablePlayerId BuyerId { get; private set; }
    }

    public class WantedOrderFulfilledEvent : NorvetecEventBase
    {
        public WantedOrderFulfilledEvent(string sourcePlugin, string orderId, StablePlayerId buyerId) : base(sourcePlugin)
        {
            OrderId = orderId;
            BuyerId = buyerId;
        }

        public string OrderId { get; private set; }

        public StablePlayerId BuyerId { get; private set; }
    }

    // ---- Contracts ----
    public class ContractOpenedEvent : NorvetecEventBase
    {
        public ContractOpenedEvent(string sourcePlugin, string contractId, StablePlayerId proposerId, StablePlayerId targetId) : base(sourcePlugin)
        {
            ContractId = contractId;
            ProposerId = proposerId;
            TargetId = targetId;
        }

        public string ContractId { get; private set; }

        public StablePlayerId ProposerId { get; private set; }

        public StablePlayerId TargetId { get; private set; }
    }

    public class ContractCompletedEvent : NorvetecEventBase
    {
        public ContractCompletedEvent(string sourcePlugin, string contractId) : base(sourcePlugin)
        {
            ContractId = contractId;
        }

        public string ContractId { get; private set; }
    }

    public class ContractDisputedEvent : NorvetecEventBase
    {
        public ContractDisputedEvent(string sourcePlugin, string contractId, StablePlayerId disputingId) : base(sourcePlugin)
        {
            ContractId = contractId;
            DisputingId = disputingId;
        }

        public string ContractId { get; private set; }

        public StablePlayerId DisputingId { get; private set; }
    }

    public class ContractResolvedEvent : NorvetecEventBase
    {
        /// <summary>
        /// The outcome is carried as a plain string, not as a typed value.
        /// </summary>
        public ContractResolvedEvent(string sourcePlugin, string contractId, string outcomeStatus) : base(sourcePlugin)
        {
            ContractId = contractId;
            OutcomeStatus = outcomeStatus;
        }

        public string ContractId { get; private set; }

        public string OutcomeStatus { get; private set; }
    }

    public class ContractCancelledEvent : NorvetecEventBase
    {
        public ContractCancelledEvent(string sourcePlugin, string contractId) : base(sourcePlugin)
        {
            ContractId = contractId;
        }

        public string ContractId { get; private set; }
    }

    public class ContractExpiredEvent : NorvetecEventBase
    {
        public ContractExpiredEvent(string sourcePlugin, string contractId) : base(sourcePlugin)
        {
            ContractId = contractId;
        }

        public string ContractId { get; private set; }
    }

    // ---- Custom Currency ledger ----
    public class CurrencyBalanceChangedEvent : NorvetecEventBase
    {
        /// <summary>
        /// Carries both the change and the balance after it, so subscribers do not have to read the
        /// ledger themselves.
        /// </summary>
        public CurrencyBalanceChangedEvent(string sourcePlugin, StablePlayerId playerId, long delta, long newBalance, string reason) : base(sourcePlugin)
        {
            PlayerId = playerId;
            Delta = delta;
            NewBalance = newBalance;
            Reason = reason;
        }

        public StablePlayerId PlayerId { get; private set; }

        public long Delta { get; private set; }

        public long NewBalance { get; private set; }

        public string Reason { get; private set; }
    }

    public class ContractGoldSettledEvent : NorvetecEventBase
    {
        /// <summary>
        /// Payer and payee are separate identities, with the amount stored once.
        /// </summary>
        public ContractGoldSettledEvent(string sourcePlugin, string contractId, StablePlayerId payerId, StablePlayerId payeeId, long amount) : base(sourcePlugin)
        {
            ContractId = contractId;
            PayerId = payerId;
            PayeeId = payeeId;
            Amount = amount;
        }

        public string ContractId { get; private set; }

        public StablePlayerId PayerId { get; private set; }

        public StablePlayerId PayeeId { get; private set; }

        public long Amount { get; private set; }
    }

    // ---- Property ----
    public class PropertyRegisteredEvent : NorvetecEventBase
    {
        /// <summary>
        /// The owner type is a string next to a player id, so a subscriber reads OwnerType to know
        /// how to interpret OwnerId.
        /// </summary>
        public PropertyRegisteredEvent(string sourcePlugin, string locationId, string ownerType, StablePlayerId ownerId) : base(sourcePlugin)
        {
            LocationId = locationId;
            OwnerType = ownerType;
            OwnerId = ownerId;
        }

        public string LocationId { get; private set; }

        public string OwnerType { get; private set; }

        public StablePlayerId OwnerId { get; private set; }
    }

    public class PropertySoldEvent : NorvetecEventBase
    {
        public PropertySoldEvent(string sourcePlugin, string locationId, StablePlayerId sellerId, StablePlayerId buyerId, long price) : base(sourcePlugin)
        {
            LocationId = locationId;
            SellerId = sellerId;
            BuyerId = buyerId;
            Price = price;
        }

        public string LocationId { get; private set; }

        public StablePlayerId SellerId { get; private set; }

        public StablePlayerId BuyerId { get; private set; }

        public long Price { get; private set; }
    }

    public class PropertyRentedEvent : NorvetecEventBase
    {
        /// <summary>
        /// Records the tenant and the owner type of the rented location, but not the landlord.
        /// </summary>
        public PropertyRentedEvent(string sourcePlugin, string locationId, string ownerType, StablePlayerId tenantId) : base(sourcePlugin)
        {
            LocationId = locationId;
            OwnerType = ownerType;
            TenantId = tenantId;
        }

        public string LocationId { get; private set; }

        public string OwnerType { get; private set; }

        public StablePlayerId TenantId { get; private set; }
    }

    public class RentPaidEvent : NorvetecEventBase
    {
        /// <summary>
        /// Links the payment to an agreement id and names both parties.
        /// </summary>
        public RentPaidEvent(string sourcePlugin, string agreementId, StablePlayerId tenantId, StablePlayerId landlordId, long amount) : base(sourcePlugin)
        {
            AgreementId = agreementId;
            TenantId = tenantId;
            LandlordId = landlordId;
            Amount = amount;
        }

        public string AgreementId { get; private set; }

        public StablePlayerId TenantId { get; private set; }

        public StablePlayerId LandlordId { get; private set; }

        public long Amount { get; private set; }
    }

    public class RentalOverdueEvent : NorvetecEventBase
    {
        /// <summary>
        /// Carries only the agreement and the tenant. It does not say how much is owed.
        /// </summary>
        public RentalOverdueEvent(string sourcePlugin, string agreementId, StablePlayerId tenantId) : base(sourcePlugin)
        {
            AgreementId = agreementId;
            TenantId = tenantId;
        }

        public string AgreementId { get; private set; }

        public StablePlayerId TenantId { get; private set; }
    }

    public class RentalEndedEvent : NorvetecEventBase
    {
        /// <summary>
        /// The end reason is free text supplied by the publisher.
        /// </summary>
        public RentalEndedEvent(string sourcePlugin, string agreementId, string reason) : base(sourcePlugin)
        {
            AgreementId = agreementId;
            Reason = reason;
        }

        public string AgreementId { get; private set; }

        public string Reason { get; private set; }
    }

    // ---- Treasury ----
    public class TreasuryDepositedEvent : NorvetecEventBase
    {
        /// <summary>
        /// Has the same shape as the withdraw event, so subscribers can handle deposits and
        /// withdrawals with matching code.
        /// </summary>
        public TreasuryDepositedEvent(string sourcePlugin, string treasuryId, string ownerKind, string ownerIdValue, StablePlayerId actorId, long amount) : base(sourcePlugin)
        {
            TreasuryId = treasuryId;
            OwnerKind = ownerKind;
            OwnerIdValue = ownerIdValue;
            ActorId = actorId;
            Amount = amount;
        }

        public string TreasuryId { get; private set; }

        public string OwnerKind { get; private set; }

        public string OwnerIdValue { get; private set; }

        public StablePlayerId ActorId { get; private set; }

        public long Amount { get; private set; }
    }

    public class TreasuryWithdrawnEvent : NorvetecEventBase
    {
        /// <summary>
        /// Published by OnTreasuryWithdrawConfirm only after the client reports that the Coins were
        /// delivered. A reverted withdrawal never raises it.
        /// </summary>
        public TreasuryWithdrawnEvent(string sourcePlugin, string treasuryId, string ownerKind, string ownerIdValue, StablePlayerId actorId, long amount) : base(sourcePlugin)
        {
            TreasuryId = treasuryId;
            OwnerKind = ownerKind;
            OwnerIdValue = ownerIdValue;
            ActorId = actorId;
            Amount = amount;
        }

        public string TreasuryId { get; private set; }

        public string OwnerKind { get; private set; }

        public string OwnerIdValue { get; private set; }

        public StablePlayerId ActorId { get; private set; }

        public long Amount { get; private set; }
    }
}
