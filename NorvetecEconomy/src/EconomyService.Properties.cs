/*
 * Handles player commands to sell or rent out a location the sender owns. Each handler acts only
 * where IsServerAuthority holds. A sale or rental starts as a consent request proposed through
 * NorvetecCore.Consent, with an expiry of PropertyOfferMinutes. OnRespondProperty finds the
 * pending request by id or prefix and records the answer; on acceptance it hands off to
 * CompletePropertySale or CompleteRentalOffer, which recheck that the proposer still owns the
 * location. Sales debit the buyer, credit the seller, transfer registry ownership and rewrite
 * piece ownership, while rentals create and save a RentalAgreementRecord. OnRentPay, OnRentStatus
 * and OnRentEnd then look up an agreement by id text so its parties can pay one due period, read
 * its terms or terminate it; OnRentPay and OnRentEnd persist their changes through SaveAgreement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Norvetec.Core;
using Norvetec.Core.Consent;
using Norvetec.Core.Identity;
using Norvetec.Core.Locations;
using Norvetec.Core.Networking;
using Norvetec.Economy.Data;

namespace Norvetec.Economy
{
    /// <summary>
    /// Owner-controlled sales and rentals. Sales move gold through settlement and then reassign the
    /// location's ownership (registry + persisted piece ownership rewrite); rentals are a
    /// consent-approved ruleset whose actual collection is the tenant's own voluntary /property rent
    /// pay (no gold is ever moved automatically). Offers go through the Core consent service and
    /// expire like any other consent request.
    /// </summary>
    public static partial class EconomyService
    {
        /// <summary>
        /// "/property sell &lt;id-or-prefix&gt; &lt;buyer&gt; &lt;price&gt;" - owner offers the location
        /// for a price (gold actually moves only when the buyer accepts and can afford it at that
        /// moment). "/property rent offer &lt;id&gt; &lt;tenant&gt; &lt;rent&gt; &lt;period-days&gt;
        /// [end-days]" - owner consents to renting their property under those terms (optionally with
        /// a fixed end date; otherwise indefinite until terminated). The payload is a message-like
        /// command string - still authoritative (owner is re-validated at every step because
        /// ownership can change while the offer is pending), but deliberately client-typed.
        /// </summary>
        private static void OnProposePropertySale(MessageEnvelope envelope)
        {
            // Like the other handlers here, this returns silently when the process is not the
            // server authority or the sender id is invalid, so no reply is sent in those cases.
            if (!IsServerAuthority()) return;
            StablePlayerId actor = envelope.SenderId;
            if (!actor.IsValid) return;
            // The whole command arrives as one string, and a missing payload or blank text gets
            // the usage reply rather than a parse error.
            if (!TryReadSingleString(envelope.PayloadBytes, out string command, out _) || string.IsNullOrWhiteSpace(command))
            {
                ReplyResult(actor, "ProposePropertySaleResult", false, "Usage: /property sell <id> <buyer> <price>.");
                return;
            }
            // The count of 3 keeps everything after the buyer token in parts[2]. "abc12 Bob 500"
            // gives id "abc12", buyer "Bob" and price "500". "abc12 Bob 500 extra" leaves "500
            // extra" in parts[2], which then fails the price parse.
            string[] parts = command.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 3)
            {
                ReplyResult(actor, "ProposePropertySaleResult", false, "Usage: /property sell <id> <buyer> <price>.");
                return;
            }
            // The property is matched among the actor's own locations by id or prefix.
            // propAmbiguous separates several matches from none, so the reply can ask for a longer
            // id.
            if (!TryFindOwnedProperty(actor, parts[0], out IRegisteredLocation location, out bool propAmbiguous))
            {
                ReplyResult(actor, "ProposePropertySaleResult", false, propAmbiguous ? "More than one of your properties matches - use more of the id." : "No such property of yours.");
                return;
            }
            // Zero and negative prices are refused, and text outside the long range also fails
            // TryParse and gets the same reply.
            if (!long.TryParse(parts[2].Trim(), out long price) || price <= 0)
            {
                ReplyResult(actor, "ProposePropertySaleResult", false, "Price must be a positive whole number.");
                return;
            }
            // The buyer must be online to be resolved, and the name returned here is what the
            // proposer's confirmation shows.
            if (!TryResolveOnlinePlayerId(parts[1], out StablePlayerId buyerId, out string buyerName))
            {
                ReplyResult(actor, "ProposePropertySaleResult", false, $"No online player matches '{parts[1]}' (buyer must be online to receive the offer).");
                return;
            }
            // This is checked after resolution, so any text that resolves to the sender's own id
            // is refused.
            if (buyerId == actor)
            {
                ReplyResult(actor, "ProposePropertySaleResult", false, "You cannot sell a property to yourself.");
                return;
            }

            // Only the location id and price travel in the payload. Proposer and target come from
            // the consent request itself, and CompletePropertySale reads them back from there.
            PropertySaleOfferPayload payload = new PropertySaleOfferPayload { LocationId = location.LocationId, Price = price };
            IConsentRequest request;
            try
            {
                // Any exception from Propose is reported to the proposer with its message, and the
                // buyer gets no notice in that case.
                request = NorvetecCore.Consent.Propose(PropertySaleKind, actor, buyerId, payload, TimeSpan.FromMinutes(EconomyPlugin.PropertyOfferMinutes.Value));
            }
            catch (Exception ex)
            {
                ReplyResult(actor, "ProposePropertySaleResult", false, ex.Message);
                return;
            }
            // FindPendingPropertyRequest accepts a unique prefix of at least four characters,
            // which is how a shortened request id shown here can be matched when the buyer
            // answers.
            NotifyPropertyParty(buyerId.Value, $"{NameOf(actor)} offers to sell you property {ShortId(location.LocationId)} for {price} gold. /property accept {ShortId(request.RequestId)} or /property decline {ShortId(request.RequestId)}.");
            ReplyResult(actor, "ProposePropertySaleResult", true, $"Offered {buyerName} property {ShortId(location.LocationId)} for {price} gold.");
        }

        /// <summary>
        /// Validates the owned property and confirms it has no Active or Overdue agreement. It also
        /// checks the rent against MaxRentAmountPerPeriod and a period of 1 to 90 days, then
        /// proposes a RentalOfferKind consent request to the online tenant. CompleteRentalOffer
        /// repeats the ownership and occupancy checks at acceptance, because the property can
        /// change hands or gain a tenant while the offer is pending.
        /// </summary>
        private static void OnProposeRentalOffer(MessageEnvelope envelope)
        {
            if (!IsServerAuthority()) return;
            StablePlayerId actor = envelope.SenderId;
            if (!actor.IsValid) return;
            if (!TryReadSingleString(envelope.PayloadBytes, out string command, out _) || string.IsNullOrWhiteSpace(command))
            {
                ReplyResult(actor, "ProposeRentalOfferResult", false, "Usage: /property rent offer <id> <player> <rent> <period-days> [end-days].");
                return;
            }
            // There is no count limit on this split, so the optional fifth token can be read.
            // Tokens beyond the fifth are ignored.
            string[] parts = command.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 4)
            {
                ReplyResult(actor, "ProposeRentalOfferResult", false, "Usage: /property rent offer <id> <player> <rent> <period-days> [end-days].");
                return;
            }
            if (!TryFindOwnedProperty(actor, parts[0], out IRegisteredLocation location, out bool propAmbiguous))
            {
                ReplyResult(actor, "ProposeRentalOfferResult", false, propAmbiguous ? "More than one of your properties matches - use more of the id." : "No such property of yours.");
                return;
            }
            // An agreement in either Active or Overdue status counts as occupying the location.
            // Agreements in any other status do not block a new offer.
            if (AllAgreements().Any(a => string.Equals(a.LocationId, location.LocationId, StringComparison.Ordinal)
                && (string.Equals(a.Status, "Active", StringComparison.Ordinal)
                    || string.Equals(a.Status, "Overdue", StringComparison.Ordinal))))
            {
                ReplyResult(actor, "ProposeRentalOfferResult", false, "That property already has an active tenant.");
                return;
            }
            // Rent must be from 1 to MaxRentAmountPerPeriod inclusive. With a cap of 1000, "1000"
            // passes and "1001" is refused.
            if (!long.TryParse(parts[2].Trim(), out long rentAmount) || rentAmount <= 0 || rentAmount > EconomyPlugin.MaxRentAmountPerPeriod.Value)
            {
                ReplyResult(actor, "ProposeRentalOfferResult", false, $"Rent must be a positive whole number, at most {EconomyPlugin.MaxRentAmountPerPeriod.Value}.");
                return;
            }
            // The inclusive 1 to 90 day range also bounds how far ahead the first due time lands
            // when the offer is accepted.
            if (!int.TryParse(parts[3].Trim(), out int periodDays) || periodDays < 1 || periodDays > 90)
            {
                ReplyResult(actor, "ProposeRentalOfferResult", false, "Period days must be between 1 and 90.");
                return;
            }
            // endsAt stays null, meaning indefinite, when there is no fifth token, when it is not
            // an integer, or when it is zero or negative. The end is measured from when the offer
            // is made, so end-days 30 means 30 days after this moment, whenever the tenant
            // accepts.
            DateTime? endsAt = null;
            if (parts.Length >= 5 && int.TryParse(parts[4].Trim(), out int endDays) && endDays > 0)
            {
                endsAt = DateTime.UtcNow.AddDays(endDays);
            }
            if (!TryResolveOnlinePlayerId(parts[1], out StablePlayerId tenantId, out string tenantName))
            {
                ReplyResult(actor, "ProposeRentalOfferResult", false, $"No online player matches '{parts[1]}' (tenant must be online to receive the offer).");
                return;
            }
            if (tenantId == actor)
            {
                ReplyResult(actor, "ProposeRentalOfferResult", false, "You cannot rent a property to yourself.");
                return;
            }

            // EndsAtUtc is stored as an absolute UTC time and copied unchanged into the agreement
            // on acceptance.
            RentalOfferPayload payload = new RentalOfferPayload { LocationId = location.LocationId, RentAmountPerPeriod = rentAmount, PeriodDays = periodDays, EndsAtUtc = endsAt };
            IConsentRequest request;
            try
            {
                request = NorvetecCore.Consent.Propose(RentalOfferKind, actor, tenantId, payload, TimeSpan.FromMinutes(EconomyPlugin.PropertyOfferMinutes.Value));
            }
            catch (Exception ex)
            {
                ReplyResult(actor, "ProposeRentalOfferResult", false, ex.Message);
                return;
            }
            // The tenant's notice shows the end as yyyy-MM-dd, or "indefinitely" when no end was
            // set.
            NotifyPropertyParty(tenantId.Value, $"{NameOf(actor)} offers to rent you property {ShortId(location.LocationId)} for {rentAmount} gold every {periodDays} day(s){(endsAt.HasValue ? $" until {endsAt.Value:yyyy-MM-dd}" : " indefinitely")}. /property accept {ShortId(request.RequestId)} or /property decline {ShortId(request.RequestId)}.");
            ReplyResult(actor, "ProposeRentalOfferResult", true, $"Offered {tenantName} a rental on property {ShortId(location.LocationId)}.");
        }

        /// <summary>
        /// Resolves a pending property consent request by the player's own id entry: exact id first,
        /// then a unique leading prefix match of at least four characters (for the short ids shown
        /// in notifications). Filtered to Property Kinds only (this service's own).
        /// <paramref name="incomingOnly"/> restricts to offers whose Target is the actor: Respond is
        /// recipient-only (proposer never answers their own offer).
        /// </summary>
        private static IConsentRequest FindPendingPropertyRequest(StablePlayerId actor, string input, bool incomingOnly)
        {
            // Blank input returns null, which callers treat the same as no matching offer.
            if (string.IsNullOrWhiteSpace(input))
            {
                return null;
            }
            string needle = input.Trim();
            List<IConsentRequest> mine = new List<IConsentRequest>();
            try
            {
                // GetPending(actor) may include offers the actor proposed. The Kind filter drops
                // other consent kinds, and when incomingOnly is set the TargetId check drops
                // outgoing offers.
                foreach (IConsentRequest request in NorvetecCore.Consent.GetPending(actor))
                {
                    if ((string.Equals(request.Kind, PropertySaleKind, StringComparison.Ordinal)
                            || string.Equals(request.Kind, RentalOfferKind, StringComparison.Ordinal))
                        && (!incomingOnly || request.TargetId == actor))
                    {
                        mine.Add(request);
                    }
                }
            }
            catch (Exception)
            {
                // A failure reading the consent service is treated as no match, so callers show
                // their not-found reply.
                return null;
            }
            // An exact, case-insensitive match wins even when the same text is also a prefix of
            // other ids.
            IConsentRequest exact = mine.FirstOrDefault(r => string.Equals(r.RequestId, needle, StringComparison.OrdinalIgnoreCase));
            if (exact != null)
            {
                return exact;
            }
            // Input shorter than four characters never prefix-matches. "ab1" finds nothing unless
            // it is a whole id, while "ab12" can match a prefix.
            if (needle.Length < 4)
            {
                return null;
            }
            // With pending ids starting "ab12cd" and "ab12ef", input "ab12" matches both and
            // returns null, while "ab12c" matches one and returns it.
            List<IConsentRequest> prefixed = mine.Where(r => r.RequestId.StartsWith(needle, StringComparison.OrdinalIgnoreCase)).ToList();
            return prefixed.Count == 1 ? prefixed[0] : null; // ambiguous prefix -> same "no such pending offer" as never-seen or wrong-kind.
        }

        /// <summary>
        /// Reads the request id text and an accept flag, finds a property offer that targets the
        /// sender, and records the answer with the consent service. Only when Respond returns
        /// Accepted is the deal completed, by the path matching the request kind.
        /// </summary>
        private static void OnRespondProperty(MessageEnvelope envelope)
        {
            if (!IsServerAuthority()) return;
            StablePlayerId actor = envelope.SenderId;
            if (!actor.IsValid) return;
            if (!TryReadTwoStrings(envelope.PayloadBytes, out string requestIdText, out string acceptText, out _) || string.IsNullOrWhiteSpace(requestIdText))
            {
                ReplyResult(actor, "RespondPropertyResult", false, "Usage: /property accept <id> | /property decline <id>.");
                return;
            }
            // Only the exact text "1" after trimming means accept. Anything else, including null,
            // "true" or "yes", is handled as a decline.
            bool accept = string.Equals((acceptText ?? string.Empty).Trim(), "1", StringComparison.Ordinal);

            // incomingOnly stops a proposer from answering their own outgoing offer through this
            // path.
            IConsentRequest request = FindPendingPropertyRequest(actor, requestIdText, incomingOnly: true);
            if (request == null)
            {
                ReplyResult(actor, "RespondPropertyResult", false, "No such pending offer (wrong id, already resolved, expired, or lost to a restart).");
                return;
            }
            ConsentStatus status;
            try
            {
                // Respond is called with the full RequestId, not the text the player typed, so a
                // prefix resolved above answers exactly one request.
                status = NorvetecCore.Consent.Respond(request.RequestId, actor, accept);
            }
            catch (UnauthorizedAccessException)
            {
                ReplyResult(actor, "RespondPropertyResult", false, "Only the recipient can answer an offer.");
                return;
            }
            catch (InvalidOperationException)
            {
                ReplyResult(actor, "RespondPropertyResult", false, "No such pending offer (expired or lost to a restart).");
                return;
            }
            catch (Exception ex)
            {
                Log?.LogWarning($"[Economy] Property respond failed: {ex.Message}");
                ReplyResult(actor, "RespondPropertyResult", false, "Could not record the response.");
                return;
            }
            // An Expired result is refused before the decline branch, so the proposer gets no
            // decline notice for an offer that simply ran out.
            if (status == ConsentStatus.Expired)
            {
                ReplyResult(actor, "RespondPropertyResult", false, "That offer already expired.");
                return;
            }
            // Any other non-Accepted status still gets a success reply. The proposer is notified
            // only on an actual decline, and an accept that did not yield Accepted is answered
            // "Already recorded."
            if (status != ConsentStatus.Accepted)
            {
                if (!accept)
                {
                    NotifyPropertyParty(request.ProposerId.Value, $"{NameOf(actor)} declined your property offer ({ShortId(request.RequestId)}).");
                }
                ReplyResult(actor, "RespondPropertyResult", true, accept ? "Already recorded." : "Declined.");
                return;
            }
            // Accepted - complete the deal server-side, still owner/terms revalidated inside.
            if (string.Equals(request.Kind, PropertySaleKind, StringComparison.Ordinal))
            {
                CompletePropertySale(request, actor);
            }
            else
            {
                // Reaching this branch means the kind is RentalOfferKind, since
                // FindPendingPropertyRequest only returns the two property kinds.
                CompleteRentalOffer(request, actor);
            }
        }

        /// <summary>
        /// Finishes an accepted sale in a fixed order. It checks the payload and current ownership,
        /// debits the buyer, then credits the seller, refunding the buyer if the credit fails. Next
        /// it transfers ownership in the registry, rewrites piece ownership in the location's area,
        /// and finally publishes and notifies. Because gold moves before the registry transfer, a
        /// transfer exception only ends in a log entry and an admin message.
        /// </summary>
        private static void CompletePropertySale(IConsentRequest req, StablePlayerId buyer)
        {
            // A payload that is not a PropertySaleOfferPayload aborts before any gold moves.
            if (!(req.Payload is PropertySaleOfferPayload payload))
            {
                Log?.LogError($"[Economy] Accepted PropertySale {req.RequestId} has an unusable payload.");
                ReplyResult(buyer, "RespondPropertyResult", false, "Offer data was unusable. Ask them to offer again.");
                return;
            }
            IRegisteredLocation location = NorvetecCore.Locations.GetById(payload.LocationId);
            // Ownership is rechecked against the proposer at acceptance, since the location may
            // have been sold or removed while the offer waited.
            if (location == null || location.OwnerPlayerId != req.ProposerId)
            {
                ReplyResult(buyer, "RespondPropertyResult", false, "That property no longer exists or changed hands already.");
                return;
            }
            // Each leg of the sale gets its own key derived from the request id. For request "r1"
            // the keys are "r1-debit", "r1-credit" and "r1-refund".
            string idempotency = req.RequestId;
            // Debit the buyer first (full settlement), then credit the proposer.
            if (!TryApplyDelta(buyer, -payload.Price, $"PropertySale:{payload.LocationId}", $"{idempotency}-debit", out _, out string cannotAfford))
            {
                // Nothing has moved yet at this point, and the reason from TryApplyDelta is shown
                // to the buyer.
                ReplyResult(buyer, "RespondPropertyResult", false, $"Cannot complete: you have insufficient gold ({cannotAfford}).");
                return;
            }
            if (!TryApplyDelta(req.ProposerId, payload.Price, $"PropertySale:{payload.LocationId}", $"{idempotency}-credit", out _, out string creditReason))
            {
                // The refund returns the same price to the buyer under its own key. Its outcome
                // only changes the log text; the buyer gets the rolled-back reply either way.
                bool refunded = TryApplyDelta(buyer, payload.Price, $"PropertySale:{payload.LocationId} refund (credit failed)", $"{idempotency}-refund", out _, out string refundReason);
                Log?.LogError($"[Economy] Property sale credit to {req.ProposerId} failed after a successful debit from {buyer}: {creditReason}. Refund {(refunded ? "applied." : $"ALSO FAILED: {refundReason} - needs manual /economy grant.")}");
                ReplyResult(buyer, "RespondPropertyResult", false, "Sale failed and was rolled back. Try again.");
                return;
            }
            try
            {
                // Ownership goes to the id that answered the consent request, which was required
                // above to be the request's target.
                NorvetecCore.Locations.TransferOwnership(payload.LocationId, buyer, null);
            }
            catch (Exception ex)
            {
                // Gold has moved but registry transfer failed - this needs a human.
                Log?.LogError($"[Economy] Property {payload.LocationId} sold (gold moved) but registry transfer failed: {ex.Message} - needs manual admin fix.");
                ReplyResult(buyer, "RespondPropertyResult", false, "Payment completed but ownership transfer failed - contact an admin.");
                return;
            }
            // This uses the center and radius read before payment. Its result is not checked, so
            // the sale is reported complete regardless of it.
            TryRewritePieceOwnership(location.CenterPosition, location.Radius, buyer);
            // The event carries seller, buyer and price, and it is published only after the
            // registry transfer succeeded.
            NorvetecCore.Events.Publish(new PropertySoldEvent("Economy", payload.LocationId, req.ProposerId, buyer, payload.Price));
            NotifyPropertyParty(req.ProposerId.Value, $"{NameOf(buyer)} bought property {ShortId(payload.LocationId)} for {payload.Price} gold.");
            ReplyResult(buyer, "RespondPropertyResult", true, $"Bought property {ShortId(payload.LocationId)} for {payload.Price} gold.");
        }

        /// <summary>
        /// Finishes an accepted rental. It rechecks payload, ownership and that no Active or
        /// Overdue agreement exists for the location, then builds and saves an Active agreement.
        /// The first rent falls due one period after acceptance, and no gold moves here; collection
        /// happens only through OnRentPay.
        /// </summary>
        private static void CompleteRentalOffer(IConsentRequest req, StablePlayerId tenant)
        {
            if (!(req.Payload is RentalOfferPayload payload))
            {
                Log?.LogError($"[Economy] Accepted RentalOffer {req.RequestId} has an unusable payload.");
                ReplyResult(tenant, "RespondPropertyResult", false, "Offer data was unusable. Ask them to offer again.");
                return;
            }
            IRegisteredLocation location = NorvetecCore.Locations.GetById(payload.LocationId);
            if (location == null || location.OwnerPlayerId != req.ProposerId)
            {
                ReplyResult(tenant, "RespondPropertyResult", false, "That property no longer exists or changed hands already.");
                return;
            }
            // This is repeated because another rental on the same location could have been
            // accepted while this offer was pending.
            if (AllAgreements().Any(a => string.Equals(a.LocationId, payload.LocationId, StringComparison.Ordinal)
                && (string.Equals(a.Status, "Active", StringComparison.Ordinal)
                    || string.Equals(a.Status, "Overdue", StringComparison.Ordinal))))
            {
                ReplyResult(tenant, "RespondPropertyResult", false, "That property already has an active tenant.");
                return;
            }
            // One now value is used for both StartedAtUtc and NextDueAtUtc. With PeriodDays 7,
            // acceptance at time T makes the first rent due at T plus 7 days.
            DateTime now = DateTime.UtcNow;
            RentalAgreementRecord agreement = new RentalAgreementRecord
            {
                SchemaVersion = 1,
                AgreementId = Guid.NewGuid().ToString("N"),
                LocationId = payload.LocationId,
                LandlordPlayerIdValue = req.ProposerId.Value,
                TenantPlayerIdValue = tenant.Value,
                Status = "Active",
                RentAmountPerPeriod = payload.RentAmountPerPeriod,
                PeriodDays = payload.PeriodDays,
                GraceDaysBeforeEviction = EconomyPlugin.RentalGraceDaysBeforeEviction.Value,
                StartedAtUtc = now,
                NextDueAtUtc = now.AddDays(payload.PeriodDays),
                EndsAtUtc = payload.EndsAtUtc,
                History = new List<RentPaymentHistoryEntry>()
            };
            // The Started entry is added before saving, so the stored record already contains it.
            AppendRentHistory(agreement, "Started", $"Rent {payload.RentAmountPerPeriod} gold / {payload.PeriodDays} day(s).");
            // A failed save stops before the activity update, event and landlord notice, so those
            // only follow a stored agreement.
            if (!SaveAgreement(agreement))
            {
                ReplyResult(tenant, "RespondPropertyResult", false, "Server failed to save the agreement. Try again.");
                return;
            }
            // Refreshes the location's group activity from whichever party was seen most recently.
            PushRentalGroupActivity(agreement);
            NorvetecCore.Events.Publish(new PropertyRentedEvent("Economy", payload.LocationId, "Tenant", tenant));
            NotifyPropertyParty(req.ProposerId.Value, $"{NameOf(tenant)} accepted the rental on property {ShortId(payload.LocationId)}.");
            ReplyResult(tenant, "RespondPropertyResult", true, $"Renting property {ShortId(payload.LocationId)} ({payload.RentAmountPerPeriod} gold / {payload.PeriodDays}d).");
        }

        /// <summary>
        /// Replies with a package holding a count, then one entry per pending property offer. Each
        /// entry has the request id, "in" or "out", the kind, the other party's name and the whole
        /// hours left as text.
        /// </summary>
        private static void OnPendingProperty(MessageEnvelope envelope)
        {
            if (!IsServerAuthority()) return;
            StablePlayerId actor = envelope.SenderId;
            if (!actor.IsValid) return;
            List<IConsentRequest> mine = new List<IConsentRequest>();
            try
            {
                foreach (IConsentRequest request in NorvetecCore.Consent.GetPending(actor))
                {
                    if (string.Equals(request.Kind, PropertySaleKind, StringComparison.Ordinal)
                        || string.Equals(request.Kind, RentalOfferKind, StringComparison.Ordinal))
                    {
                        mine.Add(request);
                    }
                }
            }
            catch (Exception ex)
            {
                // A lookup failure is logged and the reply is still sent with whatever was
                // collected, possibly a count of zero.
                Log?.LogWarning($"[Economy] Property pending lookup failed: {ex.Message}");
            }
            ZPackage package = new ZPackage();
            package.Write(Math.Min(mine.Count, 20));
            // The leading count uses the same cap of 20 as this loop, so the count always matches
            // the entries that follow. With 25 pending offers, both are 20.
            foreach (IConsentRequest request in mine.Take(20))
            {
                // An offer targeting the actor is incoming. Otherwise the actor proposed it, and
                // the other party is the target.
                bool incoming = request.TargetId == actor;
                StablePlayerId other = incoming ? request.ProposerId : request.TargetId;
                package.Write(request.RequestId ?? string.Empty);
                package.Write(incoming ? "in" : "out");
                package.Write(request.Kind ?? string.Empty);
                package.Write(NameOf(other));
                // Hours are truncated toward zero and floored at 0. 90 minutes left shows "1", and
                // an expiry already passed shows "0".
                int hours = Math.Max(0, (int)(request.ExpiresAtUtc - DateTime.UtcNow).TotalHours);
                package.Write(hours.ToString());
            }
            // The structured list goes out through PushNotice with the package bytes, rather than
            // through ReplyResult's flag and text.
            PushNotice(actor, "PendingPropertyResult", package.GetArray());
        }

        /// <summary>Shared due-rent collection/overdue handling (tenant-initiated only - see partial-class note).</summary>
        private static bool TryCollectRent(RentalAgreementRecord agreement, out string resultText)
        {
            resultText = null;
            // Without a due time there is nothing to collect, so false is returned and no gold
            // moves.
            if (!agreement.NextDueAtUtc.HasValue) { resultText = "No rent currently due."; return false; }
            // Both parties are rebuilt from the id strings persisted on the agreement.
            StablePlayerId tenant = StablePlayerId.FromPersistedString(agreement.TenantPlayerIdValue);
            StablePlayerId landlord = StablePlayerId.FromPersistedString(agreement.LandlordPlayerIdValue);
            // Keys are tied to the current due time, so each period gets fresh keys. For a due
            // time with Ticks N the debit key is "<agreement>-due-N-debit". Once NextDueAtUtc
            // advances, the next period's payment uses different keys.
            string idempotency = $"{agreement.AgreementId}-due-{agreement.NextDueAtUtc.Value.Ticks}";
            if (!TryApplyDelta(tenant, -agreement.RentAmountPerPeriod, $"RentPayment:{agreement.AgreementId}", $"{idempotency}-debit", out _, out string cannotAfford))
            {
                resultText = $"Insufficient gold: {cannotAfford}";
                return false; // No automatic enforcement - tenant can retry once they have the gold.
            }
            // If the credit fails, the tenant is refunded under a separate key and the agreement
            // is left unchanged, so the period stays due.
            if (!TryApplyDelta(landlord, agreement.RentAmountPerPeriod, $"RentPayment:{agreement.AgreementId}", $"{idempotency}-credit", out _, out string creditReason))
            {
                bool refunded = TryApplyDelta(tenant, agreement.RentAmountPerPeriod, $"RentPayment:{agreement.AgreementId} refund (credit failed)", $"{idempotency}-refund", out _, out string refundReason);
                Log?.LogError($"[Economy] Rent credit to landlord {landlord} failed after a successful debit from tenant {tenant} (agreement {agreement.AgreementId}): {creditReason}. Refund {(refunded ? "applied." : $"ALSO FAILED: {refundReason}.")}");
                resultText = "Payment failed and was rolled back.";
                return false;
            }
            // This is captured before Status is overwritten, so the history entry can record a
            // catch-up payment.
            bool wasOverdue = string.Equals(agreement.Status, "Overdue", StringComparison.Ordinal);
            // Advance by exactly one period so a paid-while-overdue tenant can catch several
            // periods up with repeated /property rent pay calls rather than being forgiven.
            agreement.NextDueAtUtc = agreement.NextDueAtUtc.Value.AddDays(agreement.PeriodDays);
            // Status returns to Active after any successful payment, even if the advanced due time
            // is still in the past. OnRentPay decides on the next payment from NextDueAtUtc, not
            // from the status.
            agreement.Status = "Active";
            AppendRentHistory(agreement, "Paid", wasOverdue ? "Paid (caught up)." : "Paid.");
            NorvetecCore.Events.Publish(new RentPaidEvent("Economy", agreement.AgreementId, tenant, landlord, agreement.RentAmountPerPeriod));
            // These changes exist only in memory here; the caller saves the agreement.
            resultText = $"Paid {agreement.RentAmountPerPeriod} gold. Next due {agreement.NextDueAtUtc.Value:yyyy-MM-dd}.";
            return true;
        }

        /// <summary>
        /// Tenant-initiated only - rent is collected solely when the tenant asks to pay a period
        /// that is due.
        /// </summary>
        private static void OnRentPay(MessageEnvelope envelope)
        {
            if (!IsServerAuthority()) return;
            StablePlayerId actor = envelope.SenderId;
            if (!actor.IsValid) return;
            // The return value is ignored, and idText is passed to TryFindAgreement as read.
            TryReadSingleString(envelope.PayloadBytes, out string idText, out _);
            if (!TryFindAgreement(idText, out RentalAgreementRecord agreement, out bool ambiguous))
            {
                ReplyResult(actor, "RentPayResult", false, ambiguous ? "More than one agreement matches - use more of the id." : "No such agreement.");
                return;
            }
            // Persisted id strings are compared ordinally, so only the recorded tenant can pay and
            // the landlord cannot pay on their behalf.
            if (!string.Equals(agreement.TenantPlayerIdValue, actor.Value, StringComparison.Ordinal))
            {
                ReplyResult(actor, "RentPayResult", false, "Only the tenant can pay rent.");
                return;
            }
            // Only Active and Overdue agreements accept payment, and any other status is named in
            // the reply.
            if (!string.Equals(agreement.Status, "Active", StringComparison.Ordinal)
                && !string.Equals(agreement.Status, "Overdue", StringComparison.Ordinal))
            {
                ReplyResult(actor, "RentPayResult", false, $"This agreement is {agreement.Status} - nothing to pay.");
                return;
            }
            // Filtering.IsRentDue judges the stored due time against the current UTC time. The
            // "unknown" text in the reply covers an agreement with no due time.
            if (!Filtering.IsRentDue(agreement.NextDueAtUtc, DateTime.UtcNow))
            {
                ReplyResult(actor, "RentPayResult", false, $"Not due yet - next due {(agreement.NextDueAtUtc.HasValue ? agreement.NextDueAtUtc.Value.ToString("yyyy-MM-dd") : "unknown")}.");
                return;
            }
            // The agreement is saved whether or not collection succeeded. On failure
            // TryCollectRent has not modified it, so this writes back the record as loaded.
            bool paid = TryCollectRent(agreement, out string resultText);
            if (!SaveAgreement(agreement))
            {
                ReplyResult(actor, "RentPayResult", false, "Server failed to save. Try again.");
                return;
            }
            // The landlord is notified only when gold actually moved. The tenant's reply carries
            // TryCollectRent's text either way.
            if (paid)
            {
                NotifyPropertyParty(agreement.LandlordPlayerIdValue, $"{NameOf(actor)} paid rent ({agreement.RentAmountPerPeriod} gold) on agreement {ShortId(agreement.AgreementId)}.");
            }
            ReplyResult(actor, "RentPayResult", paid, resultText);
        }

        /// <summary>
        /// Sends either party the agreement's terms as text fields in a package: full agreement id,
        /// short location id, status, landlord and tenant names, rent, period days, next due date
        /// or "-", and end date or "indefinite".
        /// </summary>
        private static void OnRentStatus(MessageEnvelope envelope)
        {
            if (!IsServerAuthority()) return;
            StablePlayerId actor = envelope.SenderId;
            if (!actor.IsValid) return;
            TryReadSingleString(envelope.PayloadBytes, out string idText, out _);
            if (!TryFindAgreement(idText, out RentalAgreementRecord agreement, out bool ambiguous))
            {
                ReplyResult(actor, "RentStatusResult", false, ambiguous ? "More than one agreement matches - use more of the id." : "No such agreement.");
                return;
            }
            // Both persisted ids are compared ordinally, and anyone else is refused without
            // receiving the terms.
            bool party = string.Equals(agreement.TenantPlayerIdValue, actor.Value, StringComparison.Ordinal)
                || string.Equals(agreement.LandlordPlayerIdValue, actor.Value, StringComparison.Ordinal);
            if (!party)
            {
                ReplyResult(actor, "RentStatusResult", false, "You are not a party to that agreement.");
                return;
            }
            ZPackage package = new ZPackage();
            package.Write(agreement.AgreementId ?? string.Empty);
            package.Write(ShortId(agreement.LocationId));
            package.Write(agreement.Status ?? string.Empty);
            package.Write(NameOf(StablePlayerId.FromPersistedString(agreement.LandlordPlayerIdValue)));
            package.Write(NameOf(StablePlayerId.FromPersistedString(agreement.TenantPlayerIdValue)));
            package.Write(agreement.RentAmountPerPeriod.ToString());
            package.Write(agreement.PeriodDays.ToString());
            package.Write(agreement.NextDueAtUtc.HasValue ? agreement.NextDueAtUtc.Value.ToString("yyyy-MM-dd") : "-");
            package.Write(agreement.EndsAtUtc.HasValue ? agreement.EndsAtUtc.Value.ToString("yyyy-MM-dd") : "indefinite");
            PushNotice(actor, "RentStatusResult", package.GetArray());
        }

        /// <summary>Termination by either party to the agreement.</summary>
        private static void OnRentEnd(MessageEnvelope envelope)
        {
            if (!IsServerAuthority()) return;
            StablePlayerId actor = envelope.SenderId;
            if (!actor.IsValid) return;
            TryReadSingleString(envelope.PayloadBytes, out string idText, out _);
            if (!TryFindAgreement(idText, out RentalAgreementRecord agreement, out bool ambiguous))
            {
                ReplyResult(actor, "RentEndResult", false, ambiguous ? "More than one agreement matches - use more of the id." : "No such agreement.");
                return;
            }
            bool party = string.Equals(agreement.TenantPlayerIdValue, actor.Value, StringComparison.Ordinal)
                || string.Equals(agreement.LandlordPlayerIdValue, actor.Value, StringComparison.Ordinal);
            if (!party)
            {
                ReplyResult(actor, "RentEndResult", false, "You are not a party to that agreement.");
                return;
            }
            // Filtering.IsLegalRentalTransition decides which statuses may move to Terminated, and
            // a refusal repeats the current status in the reply.
            if (!Filtering.IsLegalRentalTransition(agreement.Status, "Terminated"))
            {
                ReplyResult(actor, "RentEndResult", false, $"This agreement is already {agreement.Status}.");
                return;
            }
            // Status and the Ended history entry are both set before the one SaveAgreement call
            // that persists them.
            agreement.Status = "Terminated";
            AppendRentHistory(agreement, "Ended", $"Ended by {NameOf(actor)}.");
            if (!SaveAgreement(agreement))
            {
                ReplyResult(actor, "RentEndResult", false, "Server failed to save. Try again.");
                return;
            }
            // The event reason is "MutualEnd" whichever party ended the agreement.
            NorvetecCore.Events.Publish(new RentalEndedEvent("Economy", agreement.AgreementId, "MutualEnd"));
            // The notice goes to the other party: the landlord when the tenant ended it, otherwise
            // the tenant.
            NotifyPropertyParty(string.Equals(agreement.TenantPlayerIdValue, actor.Value, StringComparison.Ordinal) ? agreement.LandlordPlayerIdValue : agreement.TenantPlayerIdValue, $"{NameOf(actor)} ended the rental agreement {ShortId(agreement.AgreementId)}.");
            ReplyResult(actor, "RentEndResult", true, "Rental agreement ended.");
        }

        /// <summary>
        /// Passes the later LastSeenUtc of landlord and tenant to UpdateGroupActivity for the
        /// location. A party with no record, or no Players service, counts as DateTime.MinValue,
        /// and if both do nothing is updated. A landlord seen 3 hours ago and a tenant seen 1 hour
        /// ago gives the tenant's time.
        /// </summary>
        private static void PushRentalGroupActivity(RentalAgreementRecord agreement)
        {
            // Any exception here is swallowed, so CompleteRentalOffer continues to its event and
            // notices after this step.
            try
            {
                IPlayerRecord landlord = NorvetecCore.Players != null ? NorvetecCore.Players.GetById(StablePlayerId.FromPersistedString(agreement.LandlordPlayerIdValue)) : null;
                IPlayerRecord tenant = NorvetecCore.Players != null ? NorvetecCore.Players.GetById(StablePlayerId.FromPersistedString(agreement.TenantPlayerIdValue)) : null;
                DateTime landlordSeen = landlord != null ? landlord.LastSeenUtc : DateTime.MinValue;
                DateTime tenantSeen = tenant != null ? tenant.LastSeenUtc : DateTime.MinValue;
                DateTime latestSeen = landlordSeen > tenantSeen ? landlordSeen : tenantSeen;
                if (latestSeen > DateTime.MinValue)
                {
                    NorvetecCore.Locations.UpdateGroupActivity(agreement.LocationId, latestSeen);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
