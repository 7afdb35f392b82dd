/*
 * Runs the server side and client side of the property, rental, market-stall and wanted-order
 * commands in the Economy module. Player chat commands are parsed on the client and sent as named
 * "Economy" messages with string payloads. Server handlers check authority, read or change the
 * agreement, listing and order stores, publish events, and reply to the sender. Client reply
 * handlers then read the ZPackage payloads field by field, in the order the server wrote them, and
 * print the results. A periodic rent sweep moves each rental through expiry, collection, the
 * overdue state and eviction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Norvetec.Core;
using Norvetec.Core.Identity;
using Norvetec.Core.Locations;
using Norvetec.Core.Networking;
using Norvetec.Economy.Data;
using UnityEngine;

namespace Norvetec.Economy
{
    /// <summary>
    /// The Economy module: property ownership/selling, rentals, rent collection
    /// with auto-eviction, wanted orders and market stalls.
    /// </summary>
    public static partial class EconomyService
    {
        /// <summary>
        /// Sweeps all active and overdue rentals once: ends expired fixed terms, collects due
        /// rent, marks unpaid rentals overdue and evicts tenants once the grace period has passed.
        /// </summary>
        internal static void RunRentSweep()
        {
            // Only the authoritative instance sweeps, so rent is collected and tenants are evicted
            // once rather than by every client.
            if (!IsServerAuthority())
            {
                return;
            }

            DateTime now = DateTime.UtcNow;
            // The agreements are read into a list once, so the loop walks a fixed set of records
            // while SaveAgreement writes them back.
            List<RentalAgreementRecord> agreements = AllAgreements().ToList();
            foreach (RentalAgreementRecord agreement in agreements)
            {
                // Only Active and Overdue agreements are handled; Expired, Terminated and any
                // other status are left untouched by the sweep.
                if (!string.Equals(agreement.Status, "Active", StringComparison.Ordinal) &&
                    !string.Equals(agreement.Status, "Overdue", StringComparison.Ordinal))
                {
                    continue;
                }

                bool changed = false;

                // Expiry is checked before rent, so a fixed term that has ended is closed without
                // another charge; the continue also skips the eviction check and the
                // group-activity push.
                if (Filtering.RentalIsExpired(agreement.Status, agreement.EndsAtUtc, now))
                {
                    agreement.Status = "Expired";
                    AppendRentHistory(agreement, "Expired", "Fixed-term ended.");
                    NorvetecCore.Events.Publish(new RentalEndedEvent("Economy", agreement.AgreementId, "TermExpired"));
                    NotifyPropertyParty(agreement.LandlordPlayerIdValue, $"Rental agreement {ShortId(agreement.AgreementId)} reached its end date.");
                    NotifyPropertyParty(agreement.TenantPlayerIdValue, $"Rental agreement {ShortId(agreement.AgreementId)} reached its end date.");
                    SaveAgreement(agreement);
                    continue;
                }

                // changed is set whether or not collection succeeds, so the agreement is saved
                // after every collection attempt.
                if (Filtering.IsRentDue(agreement.NextDueAtUtc, now))
                {
                    bool collected = TryCollectRent(agreement, out string outcome);
                    changed = true;
                    if (collected)
                    {
                        NotifyPropertyParty(agreement.TenantPlayerIdValue, $"Rent auto-collected on agreement {ShortId(agreement.AgreementId)}: {outcome}");
                    }
                    else if (!string.Equals(agreement.Status, "Overdue", StringComparison.Ordinal))
                    {
                        agreement.Status = "Overdue";
                        AppendRentHistory(agreement, "Overdue", outcome);
                        NorvetecCore.Events.Publish(new RentalOverdueEvent("Economy", agreement.AgreementId, StablePlayerId.FromPersistedString(agreement.TenantPlayerIdValue)));
                        NotifyPropertyParty(agreement.TenantPlayerIdValue, $"Rent overdue on agreement {ShortId(agreement.AgreementId)}: {outcome}");
                        NotifyPropertyParty(agreement.LandlordPlayerIdValue, $"{NameOf(StablePlayerId.FromPersistedString(agreement.TenantPlayerIdValue))}'s rent is overdue on agreement {ShortId(agreement.AgreementId)}.");
                    }
                }

                // The grace period is counted from the missed due date, not from when the status
                // turned Overdue. For example, a payment due 3.6 days ago with 3 grace days gives
                // 3.6 >= 3, so the tenant is evicted. An agreement marked Overdue earlier in this
                // same pass can be evicted in that pass.
                if (string.Equals(agreement.Status, "Overdue", StringComparison.Ordinal) && agreement.NextDueAtUtc.HasValue)
                {
                    double daysOverdue = (now - agreement.NextDueAtUtc.Value).TotalDays;
                    if (daysOverdue >= agreement.GraceDaysBeforeEviction)
                    {
                        agreement.Status = "Terminated";
                        // The "0" format rounds the day count, so 3.6 days is written as "4".
                        AppendRentHistory(agreement, "Evicted", $"Evicted after {daysOverdue:0} day(s) overdue.");
                        NorvetecCore.Events.Publish(new RentalEndedEvent("Economy", agreement.AgreementId, "NonPayment"));
                        NotifyPropertyParty(agreement.TenantPlayerIdValue, $"Evicted from property (agreement {ShortId(agreement.AgreementId)}) for non-payment.");
                        NotifyPropertyParty(agreement.LandlordPlayerIdValue, $"Tenant evicted from agreement {ShortId(agreement.AgreementId)} for non-payment.");
                        changed = true;
                    }
                }

                // Every agreement that is still live, whether changed or not, pushes its group
                // activity on each sweep; terminated ones do not.
                if (!string.Equals(agreement.Status, "Terminated", StringComparison.Ordinal))
                {
                    PushRentalGroupActivity(agreement);
                }

                // Agreements with nothing to record are not written back, which keeps a sweep over
                // many untouched agreements from saving each one.
                if (changed)
                {
                    SaveAgreement(agreement);
                }
            }
        }

        /// <summary>
        /// Client-side reply to /property list. The payload holds an int owned count, then three
        /// strings per owned property, then an int rented count, then four strings per rental.
        /// </summary>
        private static void OnRequestPropertiesResult(MessageEnvelope envelope)
        {
            // A dedicated server has no local player to print to, so client reply handlers return
            // there.
            if (ZNet.instance != null && ZNet.instance.IsDedicated())
            {
                return;
            }

            try
            {
                // A null payload becomes an empty buffer, so a short or malformed reply fails
                // inside the try and is reported as unreadable instead of escaping.
                ZPackage package = new ZPackage(envelope.PayloadBytes ?? Array.Empty<byte>());
                int ownedCount = package.ReadInt();
                if (ownedCount == 0)
                {
                    // With zero owned properties the rented section is still read below, so
                    // renters who own nothing still see their rentals.
                    Print("You own no properties. /property register <radius> to claim one.");
                }
                else
                {
                    Print($"=== Your properties ({ownedCount}) ===");
                }

                for (int i = 0; i < ownedCount; i++)
                {
                    string id = package.ReadString();
                    string radius = package.ReadString();
                    string status = package.ReadString();
                    Print($"[{ShortId(id)}] radius {radius}m - {status}");
                }

                int rentedCount = package.ReadInt();
                if (rentedCount > 0)
                {
                    Print($"=== Properties you rent ({rentedCount}) ===");
                }

                for (int i = 0; i < rentedCount; i++)
                {
                    string agreementId = package.ReadString();
                    string propertyId = package.ReadString();
                    string status = package.ReadString();
                    string rent = package.ReadString();
                    Print($"[{ShortId(agreementId)}] property {propertyId} - {status} - {rent} gold/period");
                }
            }
            catch (Exception)
            {
                PrintError("Server reply was unreadable.");
            }
        }

        /// <summary>
        /// Client-side reply to /property pending: an int count, then five strings per offer (id,
        /// direction, kind, counterparty, hours to expiry).
        /// </summary>
        private static void OnPendingPropertyResult(MessageEnvelope envelope)
        {
            if (ZNet.instance != null && ZNet.instance.IsDedicated())
            {
                return;
            }

            try
            {
                ZPackage package = new ZPackage(envelope.PayloadBytes ?? Array.Empty<byte>());
                int count = package.ReadInt();
                if (count == 0)
                {
                    Print("No pending property offers.");
                    return;
                }

                Print($"=== Property offers ({count}) ===");
                for (int i = 0; i < count; i++)
                {
                    string offerId = package.ReadString();
                    string direction = package.ReadString();
                    string kind = package.ReadString();
                    string counterparty = package.ReadString();
                    string expires = package.ReadString();
                    // A direction of "in" marks an offer sent to this player and reads "from X";
                    // any other value reads "to X".
                    string line = $"[{ShortId(offerId)}] {kind} {(direction == "in" ? "from " + counterparty : "to " + counterparty)} - expires in {expires}h";
                    // Accept and decline hints are added only to incoming offers, since only the
                    // receiving player can answer them.
                    if (direction == "in")
                    {
                        line += $" - /property accept {ShortId(offerId)} | /property decline {ShortId(offerId)}";
                    }

                    Print(line);
                }
            }
            catch (Exception)
            {
                PrintError("Server reply was unreadable.");
            }
        }

        private static void OnRentStatusResult(MessageEnvelope envelope)
        {
            if (ZNet.instance != null && ZNet.instance.IsDedicated())
            {
                return;
            }

            // A refusal comes in ReplyResult's layout, led by ok=false; a status reply leads with the agreement id.
            if (TryReadSimpleResult(envelope.PayloadBytes, out bool ok, out string refusal, out _) && !ok)
            {
                PrintError(refusal);
                return;
            }

            // A successful status reply is nine strings in the order read below.
            try
            {
                ZPackage package = new ZPackage(envelope.PayloadBytes ?? Array.Empty<byte>());
                string agreementId = package.ReadString();
                string propertyId = package.ReadString();
                string status = package.ReadString();
                string landlordName = package.ReadString();
                string tenantName = package.ReadString();
                string rent = package.ReadString();
                string period = package.ReadString();
                string nextDue = package.ReadString();
                string endsAt = package.ReadString();
                Print($"=== Rental {ShortId(agreementId)} [{status}] ===");
                Print($"Property: {propertyId} | Landlord: {landlordName} | Tenant: {tenantName}");
                Print($"Rent: {rent} gold / {period} day(s) | Next due: {nextDue} | Ends: {endsAt}");
            }
            catch (Exception)
            {
                PrintError("Server reply was unreadable.");
            }
        }

        /// <summary>
        /// Client-side handler for one-line notices pushed by the server. Payloads that cannot be
        /// decoded, and empty text, are dropped without printing.
        /// </summary>
        private static void OnPropertyNotice(MessageEnvelope envelope)
        {
            if (ZNet.instance != null && ZNet.instance.IsDedicated())
            {
                return;
            }

            if (!TryReadSingleString(envelope.PayloadBytes, out string text, out _))
            {
                return;
            }

            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            Print(text);
        }

        /// <summary>
        /// args[0] is the command word itself; args[1] is the subcommand, matched without regard to
        /// case.
        /// </summary>
        public static void HandlePropertyCommand(string[] args)
        {
            if (args == null || args.Length < 2)
            {
                PrintPropertyHelp();
                return;
            }

            string subcommand = args[1].ToLowerInvariant();
            switch (subcommand)
            {
                case "register":
                    // The radius is optional; when it is missing an empty string is sent and the
                    // server decides what to do.
                    SendToServer("RegisterProperty", EncodeSingleString(args.Length >= 3 ? args[2] : string.Empty));
                    break;

                case "list":
                    SendToServer("RequestProperties", EncodeSingleString(string.Empty));
                    break;

                case "sell":
                    if (args.Length < 5)
                    {
                        Print("Usage: /property sell <id> <buyer> <price>.");
                        return;
                    }

                    // The id, buyer and price are packed into one space-separated string for the
                    // server to split, e.g. "ab12 Bjorn 500".
                    SendToServer("ProposePropertySale", EncodeSingleString($"{args[2]} {args[3]} {args[4]}"));
                    break;

                case "rent":
                    HandlePropertyRentCommand(args);
                    break;

                case "pending":
                    SendToServer("PendingProperty", EncodeSingleString(string.Empty));
                    break;

                case "accept":
                    if (args.Length < 3)
                    {
                        Print("Usage: /property accept <id>.");
                        return;
                    }

                    // Accept and decline share one message type; the second string "1" or "0"
                    // carries the answer.
                    SendToServer("RespondProperty", EncodeTwoStrings(args[2], "1"));
                    break;

                case "decline":
                    if (args.Length < 3)
                    {
                        Print("Usage: /property decline <id>.");
                        return;
                    }

                    SendToServer("RespondProperty", EncodeTwoStrings(args[2], "0"));
                    break;

                case "help":
                    PrintPropertyHelp();
                    break;

                default:
                    Print($"Unknown /property subcommand '{subcommand}'. Type /property help.");
                    break;
            }
        }

        /// <summary>
        /// args[2] selects the rental action; the agreement or property id starts at args[3].
        /// </summary>
        private static void HandlePropertyRentCommand(string[] args)
        {
            if (args.Length < 3)
            {
                Print("Usage: /property rent offer|pay|status|end ...");
                return;
            }

            string subcommand = args[2].ToLowerInvariant();
            switch (subcommand)
            {
                case "offer":
                    // Seven arguments are needed (command, "rent", "offer", id, player, rent,
                    // period); end-days is an optional eighth.
                    if (args.Length < 7)
                    {
                        Print("Usage: /property rent offer <id> <player> <rent> <period-days> [end-days].");
                        return;
                    }

                    // Everything after "offer" is sent as one space-joined string, including the
                    // optional end-days.
                    SendToServer("ProposeRentalOffer", EncodeSingleString(string.Join(" ", args.Skip(3))));
                    break;

                case "pay":
                    if (args.Length < 4)
                    {
                        Print("Usage: /property rent pay <agreement-id>.");
                        return;
                    }

                    SendToServer("RentPay", EncodeSingleString(args[3]));
                    break;

                case "status":
                    if (args.Length < 4)
                    {
                        Print("Usage: /property rent status <agreement-id>.");
                        return;
                    }

                    SendToServer("RentStatus", EncodeSingleString(args[3]));
                    break;

                case "end":
                    if (args.Length < 4)
                    {
                        Print("Usage: /property rent end <agreement-id>.");
                        return;
                    }

                    SendToServer("RentEnd", EncodeSingleString(args[3]));
                    break;

                default:
                    Print($"Unknown /property rent subcommand '{subcommand}'. Usage: offer|pay|status|end.");
                    break;
            }
        }

        private static void PrintPropertyHelp()
        {
            Print("/property register <radius>  -  claim a property at your position");
            Print("/property list  -  properties you own or rent");
            Print("/property sell <id> <buyer> <price>  -  offer to sell (buyer must be online)");
            Print("/property rent offer <id> <player> <rent> <period-days> [end-days]  -  offer a rental");
            Print("/property pending | accept <id> | decline <id>  -  answer offers (sale or rental)");
            Print("/property rent pay|status|end <agreement-id>  -  manage an active rental");
        }

        // ---- Markets ------------------------------------------------------

        internal static void RegisterMarketHandlers()
        {
            // Request messages are handled on the server and "...Result" messages on the client;
            // simple results print the given text when they succeed.
            NorvetecCore.Messages.RegisterHandler("Economy", "EditMarketListing", OnEditMarketListing);
            NorvetecCore.Messages.RegisterHandler("Economy", "EditMarketListingResult", result => HandleSimpleResultReply(result, "Listing updated."));
            NorvetecCore.Messages.RegisterHandler("Economy", "RequestMarketListings", OnRequestMarketListings);
            NorvetecCore.Messages.RegisterHandler("Economy", "RequestMarketListingsResult", OnMarketListingsResult);
            NorvetecCore.Messages.RegisterHandler("Economy", "RemoveMarketListing", OnRemoveMarketListing);
            NorvetecCore.Messages.RegisterHandler("Economy", "RemoveMarketListingResult", result => HandleSimpleResultReply(result, "Listing removed."));
        }

        /// <summary>
        /// Registers a physical market stall with the location registry (at the default stall
        /// radius, Guild-owned if the stall stands inside a guild hall) and stores a fresh
        /// <see cref="MarketListingRecord"/> for it. All writes happen on the server only.
        /// Returns the new listing id, or null if this wasn't the server, the placement
        /// conflicts with another location, or storage failed.
        /// </summary>
        internal static string RegisterNewStall(StablePlayerId ownerPlayer, Vector3 position)
        {
            // Only the authoritative instance may create stalls; clients get null.
            if (!IsServerAuthority())
            {
                return null;
            }

            if (!ownerPlayer.IsValid)
            {
                return null;
            }

            IRegisteredLocation stallLocation;
            try
            {
                // A placement the registry rejects surfaces as ArgumentException and is turned
                // into a null result; other exceptions are not caught here.
                stallLocation = NorvetecCore.Locations.Register(
                    LocationType.MarketStall,
                    ownerPlayer,
                    null,
                    position,
                    EconomyPlugin.DefaultStallRadius.Value,
                    true
                );
            }
            catch (ArgumentException ex)
            {
                Log?.LogWarning($"[Economy] Stall placement at {position} rejected by the location registry: {ex.Message}");
                return null;
            }

            string guildId = null;
            try
            {
                // The first GuildHall covering the position supplies the guild; without one,
                // guildId stays null and the stall belongs to the player alone.
                IRegisteredLocation inside = NorvetecCore.Locations.GetAt(position).FirstOrDefault(l => l.Type == LocationType.GuildHall);
                if (inside != null)
                {
                    guildId = inside.OwnerGuildId;
                }
            }
            catch (Exception)
            {
                // Best-effort lookup; an individually-owned stall is a valid fallback.
            }

            // Text fields start empty and visibility starts as Public, so a new stall shows as
            // "(unnamed stall)" in listings until it is edited.
            MarketListingRecord record = new MarketListingRecord
            {
                SchemaVersion = 1,
                ListingId = Guid.NewGuid().ToString("N"),
                OwnerPlayerIdValue = ownerPlayer.Value,
                GuildId = guildId,
                ShopName = string.Empty,
                Description = string.Empty,
                LocationId = stallLocation.LocationId,
                OffersItemsText = string.Empty,
                WantsItemsText = string.Empty,
                OpeningHoursNote = string.Empty,
                CreatedAtUtc = DateTime.UtcNow,
                UpdatedAtUtc = DateTime.UtcNow,
                Visibility = "Public"
            };

            // If the listing cannot be saved, the location claim made above is removed, so no
            // registered stall location is left without a listing.
            try
            {
                EconomyStores.Listings.Save(record.ListingId, record);
            }
            catch (Exception ex)
            {
                Log?.LogError($"[Economy] Failed to save listing {record.ListingId} for new stall at {position}: {ex.Message} - rolling back the location claim.");
                try
                {
                    NorvetecCore.Locations.Remove(stallLocation.LocationId);
                }
                catch (Exception removeEx)
                {
                    Log?.LogError($"[Economy] Rollback of location {stallLocation.LocationId} also failed: {removeEx.Message}");
                }
                return null;
            }

            // The created event is published only after the listing is saved.
            NorvetecCore.Events.Publish(new MarketListingCreatedEvent("Economy", record.ListingId, ownerPlayer, guildId, stallLocation.LocationId));
            Log?.LogInfo($"[Economy] Stall registered: {record.ListingId} at {position}" + (guildId != null ? $" (guild hall: {guildId})" : string.Empty));
            return record.ListingId;
        }

        /// <summary>
        /// Removes a stall by its location id, e.g. from <see cref="OnRemoveMarketListing"/> when
        /// the owner runs /market remove. Removes the location registry claim and the listing
        /// record. Returns true if a listing record was removed; a location without a listing
        /// record is still unregistered.
        /// </summary>
        internal static bool RemoveStallByLocationId(string locationId)
        {
            if (!IsServerAuthority())
            {
                return false;
            }

            if (string.IsNullOrEmpty(locationId))
            {
                return false;
            }

            // The listing is looked up before the location is removed.
            MarketListingRecord listing = FindListingByLocationId(locationId);

            try
            {
                // A failure to remove the location is only logged; the listing record is still
                // deleted below.
                NorvetecCore.Locations.Remove(locationId);
            }
            catch (Exception ex)
            {
                Log?.LogWarning($"[Economy] Location removal for {locationId} failed: {ex.Message}");
            }

            if (listing == null)
            {
                return false;
            }

            EconomyStores.Listings.Delete(listing.ListingId);
            StablePlayerId owner = StablePlayerId.FromPersistedString(listing.OwnerPlayerIdValue);
            NorvetecCore.Events.Publish(new MarketListingRemovedEvent("Economy", listing.ListingId, owner));
            Log?.LogInfo($"[Economy] Stall removed: {listing.ListingId}");
            return true;
        }

        /// <summary>
        /// Server handler for /market edit. The payload is two strings, the field name and its new
        /// value, and the sender must own a listing.
        /// </summary>
        private static void OnEditMarketListing(MessageEnvelope envelope)
        {
            if (!IsServerAuthority())
            {
                return;
            }

            StablePlayerId actor = envelope.SenderId;
            if (!actor.IsValid)
            {
                return;
            }

            if (!TryReadTwoStrings(envelope.PayloadBytes, out string field, out string value, out string decodeError))
            {
                ReplyResult(actor, "EditMarketListingResult", false, decodeError, string.Empty);
                return;
            }

            // The listing is found by owner id; if the sender owns more than one, only the first
            // one AllListings yields is edited.
            MarketListingRecord record = AllListings().FirstOrDefault(l => l.OwnerPlayerIdValue == actor.Value);
            if (record == null)
            {
                ReplyResult(actor, "EditMarketListingResult", false, "You do not own a market stall. Place the shop-setup tool first.", string.Empty);
                return;
            }

            int maxLength = EconomyPlugin.MaxListingFieldLength.Value;
            // The length limit applies to every field's value, including gold and visibility,
            // before the field is chosen.
            if (!Filtering.IsWithinLength(value, maxLength))
            {
                ReplyResult(actor, "EditMarketListingResult", false, $"That value is too long (max {maxLength} characters).", string.Empty);
                return;
            }

            // Field names are matched without regard to case; "desc" and "description" both set
            // the description.
            switch ((field ?? string.Empty).ToLowerInvariant())
            {
                case "name":
                    record.ShopName = value ?? string.Empty;
                    break;
                case "desc":
                case "description":
                    record.Description = value ?? string.Empty;
                    break;
                case "offers":
                    record.OffersItemsText = value ?? string.Empty;
                    break;
                case "wants":
                    record.WantsItemsText = value ?? string.Empty;
                    break;
                case "hours":
                    record.OpeningHoursNote = value ?? string.Empty;
                    break;
                case "visibility":
                    // The value is trimmed and compared without regard to case, then stored as
                    // trimmed.
                    string normalized = (value ?? string.Empty).Trim();
                    if (!string.Equals(normalized, "Public", StringComparison.OrdinalIgnoreCase) && !string.Equals(normalized, "GuildOnly", StringComparison.OrdinalIgnoreCase))
                    {
                        ReplyResult(actor, "EditMarketListingResult", false, "Visibility must be 'Public' or 'GuildOnly'.", string.Empty);
                        return;
                    }
                    record.Visibility = normalized;
                    break;
                case "gold":
                    // An empty value clears the wanted gold; "abc" or "-3" are rejected and
                    // nothing is saved.
                    if (string.IsNullOrEmpty(value))
                    {
                        record.WantsGoldAmount = null;
                    }
                    else if (long.TryParse(value, out long amount) && amount >= 0)
                    {
                        record.WantsGoldAmount = amount;
                    }
                    else
                    {
                        ReplyResult(actor, "EditMarketListingResult", false, "Gold amount must be a non-negative whole number.", string.Empty);
                        return;
                    }
                    break;
                default:
                    ReplyResult(actor, "EditMarketListingResult", false, $"Unknown field '{field}'. Use name, desc, offers, wants, hours, gold, or visibility.", string.Empty);
                    return;
            }

            // The timestamp is updated only after the edit is accepted, just before saving.
            record.UpdatedAtUtc = DateTime.UtcNow;
            try
            {
                EconomyStores.Listings.Save(record.ListingId, record);
            }
            catch (Exception ex)
            {
                Log?.LogError($"[Economy] Failed to save edited listing {record.ListingId}: {ex.Message}");
                ReplyResult(actor, "EditMarketListingResult", false, "Server failed to save the listing. Try again.", string.Empty);
                return;
            }

            NorvetecCore.Events.Publish(new MarketListingUpdatedEvent("Economy", record.ListingId, actor));
            ReplyResult(actor, "EditMarketListingResult", true, string.Empty, string.Empty);
        }

        /// <summary>
        /// Server handler for /market list. The optional payload string is used as a text filter on
        /// the listings.
        /// </summary>
        private static void OnRequestMarketListings(MessageEnvelope envelope)
        {
            if (!IsServerAuthority())
            {
                return;
            }

            StablePlayerId sender = envelope.SenderId;
            TryReadSingleString(envelope.PayloadBytes, out string filterArg, out _);

            // At most 50 listings are sent, sorted by shop name without regard to case, so the
            // reply stays bounded. A GuildOnly listing is sent only to members of its guild.
            const int MaxResults = 50;
            List<MarketListingRecord> listings = AllListings()
                .Where(l => Filtering.MatchesListingFilter(l, filterArg))
                .Where(l => Filtering.IsVisibleTo(l, !string.IsNullOrEmpty(l.GuildId) && NorvetecCore.GroupAuthorization != null
                    && NorvetecCore.GroupAuthorization.HasPermission(l.GuildId, sender, "IsMember", out _) ? l.GuildId : null))
                .OrderBy(l => l.ShopName, StringComparer.OrdinalIgnoreCase)
                .Take(MaxResults)
                .ToList();

            // Reply layout: an int count, then six strings per listing, in the order
            // OnMarketListingsResult reads them. Gold is sent as text, or an empty string when no
            // amount is set.
            ZPackage package = new ZPackage();
            package.Write(listings.Count);
            foreach (MarketListingRecord listing in listings)
            {
                package.Write(listing.ShopName ?? string.Empty);
                package.Write(listing.Description ?? string.Empty);
                package.Write(listing.OffersItemsText ?? string.Empty);
                package.Write(listing.WantsItemsText ?? string.Empty);
                package.Write(listing.WantsGoldAmount.HasValue ? listing.WantsGoldAmount.Value.ToString() : string.Empty);
                package.Write(listing.GuildId ?? string.Empty);
            }

            PushNotice(sender, "RequestMarketListingsResult", package.GetArray());
        }

        /// <summary>
        /// Server handler for /market remove. It finds the sender's own listing and removes the
        /// stall through its location id.
        /// </summary>
        private static void OnRemoveMarketListing(MessageEnvelope envelope)
        {
            if (!IsServerAuthority())
            {
                return;
            }

            StablePlayerId actor = envelope.SenderId;
            if (!actor.IsValid)
            {
                return;
            }

            MarketListingRecord record = AllListings().FirstOrDefault(l => l.OwnerPlayerIdValue == actor.Value);
            if (record == null)
            {
                ReplyResult(actor, "RemoveMarketListingResult", false, "You do not own a market stall.", string.Empty);
                return;
            }

            RemoveStallByLocationId(record.LocationId);
            ReplyResult(actor, "RemoveMarketListingResult", true, string.Empty, string.Empty);
        }

        /// <summary>
        /// Client-side reply to /market list; each listing prints as one header line plus an
        /// indented description line if a description is set.
        /// </summary>
        private static void OnMarketListingsResult(MessageEnvelope envelope)
        {
            if (ZNet.instance != null && ZNet.instance.IsDedicated())
            {
                return;
            }

            try
            {
                ZPackage package = new ZPackage(envelope.PayloadBytes ?? Array.Empty<byte>());
                int count = package.ReadInt();
                if (count == 0)
                {
                    Print("No market listings found.");
                    return;
                }

                Print($"=== Market Listings ({count}) ===");
                for (int i = 0; i < count; i++)
                {
                    string shopName = package.ReadString();
                    string description = package.ReadString();
                    string offers = package.ReadString();
                    string wants = package.ReadString();
                    string wantsGold = package.ReadString();
                    string guildId = package.ReadString();

                    // Empty parts are left out of the header. For example, name "Forge", guild
                    // "g1", offers "iron", no wants and gold "20" prints "Forge [g1] - offers:
                    // iron (20 gold)".
                    string header = string.IsNullOrEmpty(shopName) ? "(unnamed stall)" : shopName;
                    if (!string.IsNullOrEmpty(guildId))
                    {
                        header += $" [{guildId}]";
                    }

                    if (!string.IsNullOrEmpty(offers))
                    {
                        header += $" - offers: {offers}";
                    }

                    if (!string.IsNullOrEmpty(wants))
                    {
                        header += $" - wants: {wants}";
                    }

                    if (!string.IsNullOrEmpty(wantsGold))
                    {
                        header += $" ({wantsGold} gold)";
                    }

                    Print(header);
                    if (!string.IsNullOrEmpty(description))
                    {
                        Print($"  {description}");
                    }
                }
            }
            catch (Exception)
            {
                PrintError("Server reply was unreadable.");
            }
        }

        public static void HandleMarketCommand(string[] args)
        {
            if (args == null || args.Length < 2)
            {
                PrintMarketHelp();
                return;
            }

            string subcommand = args[1].ToLowerInvariant();
            switch (subcommand)
            {
                case "edit":
                    HandleMarketEdit(args);
                    break;
                case "list":
                    HandleMarketList(args);
                    break;
                case "remove":
                    HandleMarketRemove(args);
                    break;
                case "help":
                    PrintMarketHelp();
                    break;
                default:
                    Print($"Unknown /market subcommand '{subcommand}'. Type /market help.");
                    break;
            }
        }

        private static void PrintMarketHelp()
        {
            Print("/market edit <name|desc|offers|wants|hours|gold|visibility> <value>");
            Print("/market list [filter]");
            Print("/market remove");
            Print("(A stall is created once, by placing the Shop Hammer's Market Stall piece.");
            Print(" Already placed one? It is already registered - use /market list to see it.)");
        }

        /// <summary>
        /// args[2] is the field, and all later words are joined back into the value, so "/market
        /// edit name Iron Forge" sets the name to "Iron Forge".
        /// </summary>
        private static void HandleMarketEdit(string[] args)
        {
            if (args.Length < 4)
            {
                Print("Usage: /market edit <field> <value>");
                return;
            }

            string field = args[2];
            string value = string.Join(" ", args.Skip(3));
            SendToServer("EditMarketListing", EncodeTwoStrings(field, value));
        }

        private static void HandleMarketList(string[] args)
        {
            // All words after "list" form the filter; with none, an empty filter is sent.
            string filter = args.Length >= 3 ? string.Join(" ", args.Skip(2)) : string.Empty;
            SendToServer("RequestMarketListings", EncodeSingleString(filter));
        }

        private static void HandleMarketRemove(string[] args)
        {
            // The third argument is a status line shown while the request is sent.
            SendToServer("RemoveMarketListing", EncodeSingleString(string.Empty), "Removing your market stall...");
        }

        // ---- Wanted Board -------------------------------------------------

        internal static void RegisterOrderHandlers()
        {
            // As with the market handlers, request messages run on the server and "...Result"
            // messages print on the client.
            NorvetecCore.Messages.RegisterHandler("Economy", "CreateWantedOrder", OnCreateWantedOrder);
            NorvetecCore.Messages.RegisterHandler("Economy", "CreateWantedOrderResult", result => HandleSimpleResultReply(result, "Wanted order created."));
            NorvetecCore.Messages.RegisterHandler("Economy", "RequestWantedOrders", OnRequestWantedOrders);
            NorvetecCore.Messages.RegisterHandler("Economy", "RequestWantedOrdersResult", OnWantedOrdersResult);
            NorvetecCore.Messages.RegisterHandler("Economy", "CancelWantedOrder", OnCancelWantedOrder);
            NorvetecCore.Messages.RegisterHandler("Economy", "CancelWantedOrderResult", result => HandleSimpleResultReply(result, "Wanted order cancelled."));
            NorvetecCore.Messages.RegisterHandler("Economy", "FulfillWantedOrder", OnFulfillWantedOrder);
            NorvetecCore.Messages.RegisterHandler("Economy", "FulfillWantedOrderResult", result => HandleSimpleResultReply(result, "Wanted order marked fulfilled."));
        }

        /// <summary>
        /// Server handler for /order create. The payload is one string holding the description and
        /// an optional gold:&lt;amount&gt; token.
        /// </summary>
        private static void OnCreateWantedOrder(MessageEnvelope envelope)
        {
            if (!IsServerAuthority())
            {
                return;
            }

            StablePlayerId actor = envelope.SenderId;
            if (!actor.IsValid)
            {
                return;
            }

            if (!TryReadSingleString(envelope.PayloadBytes, out string raw, out string decodeError))
            {
                ReplyResult(actor, "CreateWantedOrderResult", false, decodeError, string.Empty);
                return;
            }

            if (string.IsNullOrWhiteSpace(raw))
            {
                ReplyResult(actor, "CreateWantedOrderResult", false, "Usage: /order create <description> [gold:<amount>]", string.Empty);
                return;
            }

            // ParseGoldToken splits the gold token out of the raw text; the description left over
            // is what gets checked and stored.
            Filtering.ParseGoldToken(raw, out string description, out long? goldAmount);
            if (goldAmount.HasValue && goldAmount.Value < 0)
            {
                // A negative amount is stored as its absolute value, so a parsed -20 becomes 20.
                goldAmount = -goldAmount.Value;
            }

            int maxLength = EconomyPlugin.MaxOrderFieldLength.Value;
            // The length limit applies to the description after the gold token has been removed.
            if (!Filtering.IsWithinLength(description, maxLength))
            {
                ReplyResult(actor, "CreateWantedOrderResult", false, $"Description is too long (max {maxLength} characters).", string.Empty);
                return;
            }

            // Buyer's guild context is left null.
            string guildId = null;

            WantedOrderRecord record = new WantedOrderRecord
            {
                SchemaVersion = 1,
                OrderId = Guid.NewGuid().ToString("N"),
                BuyerPlayerIdValue = actor.Value,
                GuildId = guildId,
                ItemDescription = description,
                QuantityDescription = string.Empty,
                OfferedPayment = string.Empty,
                OfferedGoldAmount = goldAmount,
                CreatedAtUtc = DateTime.UtcNow,
                Status = "Open"
            };

            // Nothing is published or confirmed unless the order has been saved.
            try
            {
                EconomyStores.Orders.Save(record.OrderId, record);
            }
            catch (Exception ex)
            {
                Log?.LogError($"[Economy] Failed to save new order {record.OrderId}: {ex.Message}");
                ReplyResult(actor, "CreateWantedOrderResult", false, "Server failed to save the order. Try again.", string.Empty);
                return;
            }

            NorvetecCore.Events.Publish(new WantedOrderCreatedEvent("Economy", record.OrderId, actor, guildId));
            // A successful reply carries the new order id as its last value.
            ReplyResult(actor, "CreateWantedOrderResult", true, string.Empty, record.OrderId);
        }
    }
}
