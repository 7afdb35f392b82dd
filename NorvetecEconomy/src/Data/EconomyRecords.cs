/*
 * Defines the records the economy module persists and the holder that opens one store per record
 * type. EconomyStores.Open must run before any store property is read, because each property stays
 * null until then. Status, kind, direction and visibility fields are plain strings whose accepted
 * values are the constant classes at the end, so the types themselves accept any string.
 * GuildTreasuryOwnerKey builds and parses guild owner keys by prefix, and MarkerBindingRecord ties
 * a world object id to the listing or treasury registered for it.
 */
using System;
using System.Collections.Generic;
using Norvetec.Core;
using Norvetec.Core.Persistence;

namespace Norvetec.Economy.Data
{
    /// <summary>
    /// For and TryGetGuildId are inverses: For("ab") gives "guild_ab", and
    /// TryGetGuildId("guild_ab") yields "ab".
    /// </summary>
    public static class GuildTreasuryOwnerKey
    {
        private const string Prefix = "guild_";

        /// <summary>The owner key for a guild-owned treasury: the "guild_" prefix
        /// followed by the guild id.</summary>
        public static string For(string guildId)
        {
            // A null guild id yields the bare prefix, which IsGuildKey still accepts, so
            // TryGetGuildId then returns true with an empty id.
            return Prefix + (guildId ?? string.Empty);
        }

        public static bool IsGuildKey(string ownerKey)
        {
            // Ordinal matching is case-sensitive and culture-independent, so "Guild_ab" is not a
            // guild key.
            return !string.IsNullOrEmpty(ownerKey) && ownerKey.StartsWith(Prefix, StringComparison.Ordinal);
        }

        public static bool TryGetGuildId(string ownerKey, out string guildId)
        {
            if (IsGuildKey(ownerKey))
            {
                // Everything after the six-character prefix is the guild id.
                guildId = ownerKey.Substring(Prefix.Length);
                return true;
            }
            guildId = null;
            return false;
        }
    }

    /// <summary>
    /// Static store handles shared by the whole module; they hold nothing until Open is called, and
    /// a second Open replaces all eight.
    /// </summary>
    public static class EconomyStores
    {
        // Set by Open via NorvetecCore.OpenStore.
        public static IPersistentStore<MarketListingRecord> Listings { get; private set; }
        public static IPersistentStore<WantedOrderRecord> Orders { get; private set; }
        public static IPersistentStore<ContractRecord> Contracts { get; private set; }
        public static IPersistentStore<CurrencyBalanceRecord> Balances { get; private set; }
        public static IPersistentStore<CurrencyTransactionRecord> Transactions { get; private set; }
        public static IPersistentStore<RentalAgreementRecord> Agreements { get; private set; }
        public static IPersistentStore<TreasuryRecord> Treasuries { get; private set; }
        public static IPersistentStore<MarkerBindingRecord> MarkerBindings { get; private set; }

        /// <summary>
        /// All eight stores open under the same "Economy" name and are told apart only by their
        /// record type.
        /// </summary>
        public static void Open()
        {
            Listings = NorvetecCore.OpenStore<MarketListingRecord>("Economy");
            Orders = NorvetecCore.OpenStore<WantedOrderRecord>("Economy");
            Contracts = NorvetecCore.OpenStore<ContractRecord>("Economy");
            Balances = NorvetecCore.OpenStore<CurrencyBalanceRecord>("Economy");
            Transactions = NorvetecCore.OpenStore<CurrencyTransactionRecord>("Economy");
            Agreements = NorvetecCore.OpenStore<RentalAgreementRecord>("Economy");
            Treasuries = NorvetecCore.OpenStore<TreasuryRecord>("Economy");
            MarkerBindings = NorvetecCore.OpenStore<MarkerBindingRecord>("Economy");
        }
    }

    /// <summary>
    /// MarkerSweep saves one of these per marker object, keyed by the object id with ':' replaced
    /// by '_'. It skips any object that already has a binding. When the object disappears, the
    /// binding is deleted. The linked listing or treasury is removed first, but only when Kind is
    /// "stall" or "treasury". A "-rejected" binding has an empty TargetId, so deleting it removes
    /// nothing else.
    /// </summary>
    public class MarkerBindingRecord
    {
        /// <summary>
        /// MarkerSweep writes 1 here.
        /// </summary>
        public int SchemaVersion { get; set; }

        /// <summary>ZDO m_uid.ToString() value as written at registration.</summary>
        public string ZdoIdValue { get; set; }

        /// <summary>"stall", "treasury", "stall-rejected" or "treasury-rejected", as a plain string.</summary>
        public string Kind { get; set; }

        /// <summary>The registered MarketListingRecord.ListingId or TreasuryRecord.TreasuryId.</summary>
        public string TargetId { get; set; }

        /// <summary>
        /// Set from DateTime.UtcNow when the binding is created.
        /// </summary>
        public DateTime BoundAtUtc { get; set; }
    }

    public class MarketListingRecord : ISchemaVersioned
    {
        public string ListingId;
        public string OwnerPlayerIdValue;
        // null/empty = personal stall; non-empty = guild-maintained stall.
        public string GuildId;
        public string ShopName;
        public string Description;
        /// <summary>
        /// When a stall marker disappears, MarkerSweep loads the listing to read this value and
        /// passes it to RemoveStallByLocationId. A newly registered stall also copies this value
        /// onto its marker object.
        /// </summary>
        public string LocationId;
        public string OffersItemsText;
        public string WantsItemsText;
        // null = no gold component on this listing, same convention as
        // WantedOrderRecord.OfferedGoldAmount.
        public long? WantsGoldAmount;
        public string OpeningHoursNote;
        public DateTime CreatedAtUtc;
        public DateTime UpdatedAtUtc;
        /// <summary>
        /// Holds a ListingVisibility value.
        /// </summary>
        public string Visibility;
        public int SchemaVersion { get; set; }
    }

    public class WantedOrderRecord : ISchemaVersioned
    {
        public string OrderId;
        public string BuyerPlayerIdValue;
        // Same personal-vs-guild distinction as MarketListingRecord.GuildId.
        public string GuildId;
        public string ItemDescription;
        public string QuantityDescription;
        public string OfferedPayment;
        // Same gold semantics as MarketListingRecord.WantsGoldAmount.
        public long? OfferedGoldAmount;
        /// <summary>
        /// Each coordinate is nullable on its own, so readers cannot assume all three are set
        /// together.
        /// </summary>
        public float? DeliveryX;
        public float? DeliveryY;
        public float? DeliveryZ;
        public DateTime CreatedAtUtc;
        public DateTime? ExpiresAtUtc;
        /// <summary>
        /// Holds a WantedOrderStatus value.
        /// </summary>
        public string Status;
        public int SchemaVersion { get; set; }
    }

    public class ContractHistoryEntry
    {
        public DateTime AtUtc;
        public string Kind;
        public string ActorPlayerIdValue;
        public string Note;
    }

    /// <summary>
    /// MaxHistoryEntries names the length limit for History; the list itself does not trim to it.
    /// </summary>
    public class ContractRecord : ISchemaVersioned
    {
        public const int MaxHistoryEntries = 100;

        public string ContractId;
        public string ConsentRequestId;
        public string ProposerPlayerIdValue;
        public string TargetPlayerIdValue;
        public string GiveText;
        public string GetText;
        public long? GoldAmount;
        // One of ContractGoldDirection - relative to the proposer and target.
        public string GoldDirection;
        /// <summary>
        /// Holds a ContractStatus value; each History entry's Kind holds a ContractHistoryKind
        /// value.
        /// </summary>
        public string Status;
        public DateTime CreatedAtUtc;
        public DateTime AcceptedAtUtc;
        public DateTime ExpiresAtUtc;
        public string ClaimedByPlayerIdValue;
        public string DisputeReason;
        public string ResolutionNote;
        public string ResolvedByPlayerIdValue;
        /// <summary>
        /// Has no initializer, so it is null on a newly constructed record until something assigns
        /// it.
        /// </summary>
        public List<ContractHistoryEntry> History;
        public int SchemaVersion { get; set; }
    }

    public class CurrencyBalanceRecord : ISchemaVersioned
    {
        public string OwnerIdValue;
        public long Balance;
        public bool Frozen;
        public string LastTransactionId;
        public int SchemaVersion { get; set; }
    }

    public class CurrencyTransactionRecord : ISchemaVersioned
    {
        public string TransactionId;
        public string PlayerIdValue;
        public long Delta;
        public long BalanceAfter;
        public string Reason;
        public DateTime AtUtc;
        public int SchemaVersion { get; set; }
    }

    public class RentPaymentHistoryEntry
    {
        public DateTime AtUtc;
        public string Kind;
        public string Note;
    }

    /// <summary>
    /// Status holds a RentalAgreementStatus value; History entries use RentPaymentHistoryKind and
    /// have the same 100-entry limit constant as contracts.
    /// </summary>
    public class RentalAgreementRecord : ISchemaVersioned
    {
        public const int MaxHistoryEntries = 100;

        public string AgreementId;
        public string LocationId;
        public string LandlordPlayerIdValue;
        public string TenantPlayerIdValue;
        public string Status;
        public long RentAmountPerPeriod;
        public int PeriodDays;
        public int GraceDaysBeforeEviction;
        public DateTime StartedAtUtc;
        /// <summary>
        /// Nullable, so a record may have no next due time or end time set.
        /// </summary>
        public DateTime? NextDueAtUtc;
        public DateTime? EndsAtUtc;
        /// <summary>
        /// Like ContractRecord.History, this field starts null.
        /// </summary>
        public List<RentPaymentHistoryEntry> History;
        public int SchemaVersion { get; set; }
    }

    public class TreasuryRecord : ISchemaVersioned
    {
        public string TreasuryId;
        // String constants, not an enum - see TreasuryOwnerKind below.
        public string OwnerKind;
        // For OwnerKind == Guild, this holds the owning guild's id, not a player id.
        public string OwnerIdValue;
        public string DisplayName;
        public float PositionX;
        public float PositionY;
        public float PositionZ;
        public string ZdoKeyAnchor;
        public DateTime CreatedAtUtc;
        public int SchemaVersion { get; set; }
    }

    /// <summary>
    /// Each constant's value equals its name, and these strings are what gets persisted. Changing a
    /// value would stop matching records already saved under the old string.
    /// </summary>
    public static class ContractGoldDirection
    {
        public const string TargetToProposer = "TargetToProposer";
        public const string ProposerToTarget = "ProposerToTarget";
    }

    /// <summary>
    /// Values for ContractHistoryEntry.Kind.
    /// </summary>
    public static class ContractHistoryKind
    {
        public const string Proposed = "Proposed";
        public const string Accepted = "Accepted";
        public const string ClaimFulfilled = "ClaimFulfilled";
        public const string Confirmed = "Confirmed";
        public const string Disputed = "Disputed";
        public const string Ruled = "Ruled";
        public const string Cancelled = "Cancelled";
        public const string Expired = "Expired";
    }

    /// <summary>
    /// Values for ContractRecord.Status; the comparison is an exact string match, so casing
    /// matters.
    /// </summary>
    public static class ContractStatus
    {
        public const string Open = "Open";
        public const string FulfillClaimed = "FulfillClaimed";
        public const string Completed = "Completed";
        public const string Disputed = "Disputed";
        public const string Cancelled = "Cancelled";
        public const string Expired = "Expired";
    }

    /// <summary>
    /// Values for MarketListingRecord.Visibility.
    /// </summary>
    public static class ListingVisibility
    {
        public const string Public = "Public";
        public const string GuildOnly = "GuildOnly";
    }

    /// <summary>
    /// Values for RentPaymentHistoryEntry.Kind.
    /// </summary>
    public static class RentPaymentHistoryKind
    {
        public const string Started = "Started";
        public const string Paid = "Paid";
        public const string Overdue = "Overdue";
        public const string Evicted = "Evicted";
        public const string Ended = "Ended";
        public const string Expired = "Expired";
    }

    /// <summary>
    /// Values for RentalAgreementRecord.Status.
    /// </summary>
    public static class RentalAgreementStatus
    {
        public const string Active = "Active";
        public const string Overdue = "Overdue";
        public const string Terminated = "Terminated";
        public const string Expired = "Expired";
    }

    /// <summary>
    /// Values for TreasuryRecord.OwnerKind. With Guild, OwnerIdValue holds a guild id rather than a
    /// player id.
    /// </summary>
    public static class TreasuryOwnerKind
    {
        public const string Player = "Player";
        public const string Guild = "Guild";
    }

    /// <summary>
    /// Values for WantedOrderRecord.Status.
    /// </summary>
    public static class WantedOrderStatus
    {
        public const string Open = "Open";
        public const string Fulfilled = "Fulfilled";
        public const string Expired = "Expired";
        public const string Cancelled = "Cancelled";
    }
}
