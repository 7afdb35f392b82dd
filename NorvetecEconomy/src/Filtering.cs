using System;
using System.Text.RegularExpressions;
using Norvetec.Economy.Data;

namespace Norvetec.Economy
{
    /// <summary>
    /// Pure logic behind the /market, /order, and /economy commands - kept free of Unity/ZNetPeer/
    /// Valheim engine dependencies so it is directly unit-testable.
    /// </summary>
    public static class Filtering
    {
        /// <summary>
        /// The \b on both sides means "gold:5x" or "xgold:5" does not match, and the optional minus
        /// lets a negative amount through to the caller.
        /// </summary>
        private static readonly Regex GoldTokenPattern = new Regex(@"\bgold:(-?\d+)\b", RegexOptions.IgnoreCase);

        /// <summary>
        /// Parses an optional trailing "gold:&lt;amount&gt;" token (used by /order create and
        /// /contract propose) out of raw input. cleanedText has the token removed and is trimmed -
        /// the caller decides whether the remaining text is valid (e.g. empty).
        /// </summary>
        public static void ParseGoldToken(string raw, out string cleanedText, out long? goldAmount)
        {
            goldAmount = null;
            Match match = GoldTokenPattern.Match(raw ?? string.Empty);
            if (match.Success)
            {
                long parsed;
                // An out-of-range number (more digits than a long holds) fails TryParse, so
                // goldAmount stays null even though the token was found and is still stripped from
                // cleanedText.
                if (long.TryParse(match.Groups[1].Value, out parsed))
                {
                    goldAmount = parsed;
                }
                // Replace removes every gold: token, not just the first one matched, so "a gold:1
                // b gold:2" yields amount 1 and text "a  b" with the inner double space kept.
                cleanedText = GoldTokenPattern.Replace(raw, string.Empty).Trim();
                return;
            }

            // Null input yields an empty cleanedText rather than null, so callers can test Length
            // without a null check.
            cleanedText = (raw ?? string.Empty).Trim();
        }

        /// <summary>
        /// True if value is null or no longer than maxLength. A negative maxLength never passes.
        /// </summary>
        public static bool IsWithinLength(string value, int maxLength)
        {
            // Checked before the null test, so a null value with a negative limit still fails.
            if (maxLength < 0)
            {
                return false;
            }

            return value == null || value.Length <= maxLength;
        }

        /// <summary>
        /// Unlike the gold pattern this has no minus sign, so "hours:-3" never matches and stays in
        /// cleanedText as ordinary text.
        /// </summary>
        private static readonly Regex HoursTokenPattern = new Regex(@"\bhours:(\d+)\b", RegexOptions.IgnoreCase);

        /// <summary>
        /// Parses an optional "hours:&lt;n&gt;" token (used by /contract propose) out of raw input,
        /// same shape as ParseGoldToken - cleanedText has the token removed and is trimmed.
        /// Clamping to an allowed range is the caller's job, not this method's:
        /// it only captures whatever digits the token literally held.
        /// </summary>
        public static void ParseHoursToken(string raw, out string cleanedText, out int? hours)
        {
            hours = null;
            Match match = HoursTokenPattern.Match(raw ?? string.Empty);
            if (match.Success)
            {
                int parsed;
                // Digits beyond int range fail TryParse, leaving hours null while the token is
                // still removed.
                if (int.TryParse(match.Groups[1].Value, out parsed))
                {
                    hours = parsed;
                }
                // As with gold, every hours: token is removed; only the first one's value is kept.
                cleanedText = HoursTokenPattern.Replace(raw, string.Empty).Trim();
                return;
            }

            cleanedText = (raw ?? string.Empty).Trim();
        }

        /// <summary>
        /// Splits /contract propose's post-player remainder string at the mandatory " get:" marker
        /// into a GiveText half and a GetText half. Returns false (with error set) if the marker is
        /// missing or either half would be empty.
        /// Case-insensitive on the marker: " GET:" is accepted as well.
        /// </summary>
        public static bool SplitGiveGet(string remainder, out string give, out string get, out string error)
        {
            give = null;
            get = null;
            error = null;

            if (string.IsNullOrWhiteSpace(remainder))
            {
                error = "Usage: /contract propose <player> <give> get:<get> [gold:<n>] [hours:<n>]";
                return false;
            }

            // The leading space is part of the marker, so "get:" at the very start of the
            // remainder or glued to a word ("xget:") is not found.
            const string Marker = " get:";
            // IndexOf takes the first occurrence, so a later " get:" stays inside the get half.
            int markerIndex = remainder.IndexOf(Marker, StringComparison.OrdinalIgnoreCase);
            if (markerIndex < 0)
            {
                error = "Missing get:<what-you-want> - usage: /contract propose <player> <give> get:<get> [gold:<n>] [hours:<n>]";
                return false;
            }

            give = remainder.Substring(0, markerIndex).Trim();
            get = remainder.Substring(markerIndex + Marker.Length).Trim();
            if (give.Length == 0 || get.Length == 0)
            {
                error = "Both <give> and get:<get> need text.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Greedy longest-name-first player-name resolution for /contract propose: tries the longest
        /// candidate (first 3 tokens joined, then 2, then 1) against the online names with an exact
        /// case-insensitive match. If no candidate has an exact hit, falls back to a unique
        /// case-insensitive substring match of the first token. Returns false for zero matches or
        /// an ambiguous substring match.
        /// </summary>
        public static bool ResolvePlayerName(System.Collections.Generic.IList<string> onlineNames, string[] tokens, out string matchedName, out int consumed)
        {
            matchedName = null;
            consumed = 0;

            if (onlineNames == null || tokens == null || tokens.Length == 0)
            {
                return false;
            }

            // Longest candidate first so a multi-word name such as "Red Fox" wins over an online
            // player named just "Red".
            for (int candidate = Math.Min(3, tokens.Length); candidate >= 1; candidate--)
            {
                // Empty or whitespace tokens can join to nothing; those candidates are skipped
                // rather than matched against an empty name.
                string joined = string.Join(" ", tokens, 0, candidate).Trim();
                if (joined.Length == 0)
                {
                    continue;
                }

                foreach (string name in onlineNames)
                {
                    if (name != null && string.Equals(name, joined, StringComparison.OrdinalIgnoreCase))
                    {
                        matchedName = name;
                        consumed = candidate;
                        // The first online name that matches exactly wins; duplicates differing
                        // only by case resolve to whichever comes first in onlineNames.
                        return true;
                    }
                }
            }

            string firstToken = tokens[0].Trim();
            if (firstToken.Length == 0)
            {
                return false;
            }

            string substringHit = null;
            foreach (string name in onlineNames)
            {
                // The substring fallback uses the first token only, so "fo" matches "Red Fox" but
                // consumes just one token.
                if (name != null && name.IndexOf(firstToken, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    if (substringHit != null)
                    {
                        // A second hit means ambiguous, so return immediately without picking
                        // either name.
                        return false;
                    }
                    substringHit = name;
                }
            }

            if (substringHit == null)
            {
                return false;
            }

            matchedName = substringHit;
            consumed = 1;
            return true;
        }

        /// <summary>
        /// The legal contract state transitions, mirroring IsLegalOrderTransition's style:
        /// Open -> FulfillClaimed|Disputed|Cancelled;
        /// FulfillClaimed -> Completed|Cancelled|Disputed;
        /// Disputed -> Completed|Cancelled.
        /// Auto-expiry (ContractIsExpired's caller) handles Open/FulfillClaimed -> Expired
        /// separately; Disputed never auto-expires.
        /// </summary>
        public static bool IsLegalContractTransition(string fromStatus, string toStatus)
        {
            if (string.IsNullOrEmpty(fromStatus) || string.IsNullOrEmpty(toStatus))
            {
                return false;
            }

            // A self-transition is rejected for every status, including otherwise-legal ones.
            if (string.Equals(fromStatus, toStatus, StringComparison.Ordinal))
            {
                return false;
            }

            bool toCompleted = string.Equals(toStatus, "Completed", StringComparison.Ordinal);
            bool toCancelled = string.Equals(toStatus, "Cancelled", StringComparison.Ordinal);

            if (string.Equals(fromStatus, "Open", StringComparison.Ordinal))
            {
                return string.Equals(toStatus, "FulfillClaimed", StringComparison.Ordinal)
                    || string.Equals(toStatus, "Disputed", StringComparison.Ordinal)
                    || toCancelled;
            }

            if (string.Equals(fromStatus, "FulfillClaimed", StringComparison.Ordinal))
            {
                return toCompleted
                    || toCancelled
                    || string.Equals(toStatus, "Disputed", StringComparison.Ordinal);
            }

            if (string.Equals(fromStatus, "Disputed", StringComparison.Ordinal))
            {
                return toCompleted || toCancelled;
            }

            // Any other from-state, including Completed, Cancelled and Expired, is terminal;
            // Expired is never a legal target here.
            return false;
        }

        /// <summary>
        /// True only if a contract is still Open or FulfillClaimed and its expiry has lapsed as of
        /// nowUtc. Disputed never auto-expires - it needs a human ruling, so always returns false
        /// regardless of the timestamp.
        /// </summary>
        public static bool ContractIsExpired(string status, DateTime expiresAtUtc, DateTime nowUtc)
        {
            return (string.Equals(status, "Open", StringComparison.Ordinal)
                    || string.Equals(status, "FulfillClaimed", StringComparison.Ordinal))
                && expiresAtUtc <= nowUtc;
        }

        /// <summary>Case-insensitive substring match across a contract's give/get text.</summary>
        public static bool MatchesContractFilter(ContractRecord record, string filterText)
        {
            if (record == null)
            {
                return false;
            }

            // A null, empty or whitespace-only filter matches every non-null record, so an
            // unfiltered list shows everything.
            if (string.IsNullOrEmpty(filterText))
            {
                return true;
            }

            string trimmed = filterText.Trim();
            if (trimmed.Length == 0)
            {
                return true;
            }

            return ContainsIgnoreCase(record.GiveText, trimmed)
                || ContainsIgnoreCase(record.GetText, trimmed);
        }

        /// <summary>
        /// Pure balance math - computes currentBalance + delta with the frozen / would-go-negative
        /// checks, without touching the store. Kept free of Unity/ZNetPeer/Valheim engine
        /// dependencies so it is directly unit-testable.
        /// </summary>
        public static bool TryComputeNewBalance(long currentBalance, long delta, bool frozen, out long newBalance, out string error)
        {
            newBalance = currentBalance;
            error = null;

            if (frozen)
            {
                error = "Currency is frozen.";
                return false;
            }

            // No overflow check: with unchecked arithmetic a huge positive delta can wrap to a
            // negative sum and be reported as insufficient funds.
            long computed = currentBalance + delta;
            // A result of exactly 0 is allowed; only strictly negative balances are refused.
            if (computed < 0L)
            {
                error = "Insufficient funds.";
                return false;
            }

            newBalance = computed;
            return true;
        }

        /// <summary>
        /// Gold granted for a given hacksilver amount at a rate - floor(hacksilverAmount * rate).
        /// Returns 0 for any non-positive hacksilverAmount or a non-positive rate (both are
        /// configuration/input nonsense, not errors worth throwing on - the caller decides whether
        /// a 0 grant counts as a skip or a no-op).
        /// </summary>
        public static long ComputeConvertedGold(long hacksilverAmount, float rate)
        {
            if (hacksilverAmount <= 0L || rate <= 0f)
            {
                return 0L;
            }

            // Multiplied in double so the float rate does not lose the long's precision as much;
            // e.g. 7 hacksilver at 0.5 gives 3.5, floored to 3 gold, and 1 hacksilver at 0.5
            // floors to 0.
            double product = hacksilverAmount * (double)rate;
            // Floor never rounds up, so a grant can never exceed amount times rate.
            return (long)Math.Floor(product);
        }

        /// <summary>
        /// The legal rental state transitions, mirroring IsLegalContractTransition's style:
        /// Active &lt;-&gt; Overdue; either &rarr; Terminated or Expired - both terminal, neither
        /// auto-reverses. No other status is a legal "from" state here.
        /// </summary>
        public static bool IsLegalRentalTransition(string fromStatus, string toStatus)
        {
            if (string.IsNullOrEmpty(fromStatus) || string.IsNullOrEmpty(toStatus))
            {
                return false;
            }

            if (string.Equals(fromStatus, toStatus, StringComparison.Ordinal))
            {
                return false;
            }

            bool toTerminated = string.Equals(toStatus, "Terminated", StringComparison.Ordinal);
            bool toExpired = string.Equals(toStatus, "Expired", StringComparison.Ordinal);

            if (string.Equals(fromStatus, "Active", StringComparison.Ordinal))
            {
                return string.Equals(toStatus, "Overdue", StringComparison.Ordinal)
                    || toTerminated
                    || toExpired;
            }

            if (string.Equals(fromStatus, "Overdue", StringComparison.Ordinal))
            {
                return string.Equals(toStatus, "Active", StringComparison.Ordinal)
                    || toTerminated
                    || toExpired;
            }

            // Terminated and Expired are terminal, and any unknown status cannot move anywhere.
            return false;
        }

        /// <summary>
        /// True only if a rental is Active or Overdue and its tenancy-end date has lapsed as of
        /// nowUtc. A null endsAtUtc (open-ended tenancy) never expires. Every other status always
        /// returns false regardless of the timestamp.
        /// </summary>
        public static bool RentalIsExpired(string status, DateTime? endsAtUtc, DateTime nowUtc)
        {
            // The null check comes first, so an open-ended tenancy is never expired whatever its
            // status.
            if (endsAtUtc == null)
            {
                return false;
            }

            return (string.Equals(status, "Active", StringComparison.Ordinal)
                    || string.Equals(status, "Overdue", StringComparison.Ordinal))
                && endsAtUtc.Value <= nowUtc;
        }

        /// <summary>True only if a rental's next rent payment is due (or overdue) as of nowUtc.</summary>
        public static bool IsRentDue(DateTime? nextDueAtUtc, DateTime nowUtc)
        {
            // Inclusive boundary: rent due exactly at nowUtc counts as due; a null due date is
            // never due.
            return nextDueAtUtc != null && nextDueAtUtc.Value <= nowUtc;
        }

        /// <summary>
        /// Resolves which player ID pays and which receives gold for a contract's on-fulfill
        /// settlement - ProposerToTarget means the proposer is the one giving gold,
        /// TargetToProposer (or any unrecognised direction) flips it. Only resolves the IDs; the
        /// actual money moving happens elsewhere.
        /// </summary>
        public static void ResolveContractGoldParties(ContractRecord record, out string payerIdValue, out string payeeIdValue)
        {
            // Only the exact ordinal string "ProposerToTarget" makes the proposer pay; any other
            // value, including null or different casing, makes the target the payer.
            bool proposerPays = record != null
                && string.Equals(record.GoldDirection, "ProposerToTarget", StringComparison.Ordinal);

            // A null record leaves both IDs null instead of throwing.
            payerIdValue = record == null
                ? null
                : (proposerPays ? record.ProposerPlayerIdValue : record.TargetPlayerIdValue);
            payeeIdValue = record == null
                ? null
                : (proposerPays ? record.TargetPlayerIdValue : record.ProposerPlayerIdValue);
        }

        /// <summary>
        /// The legal wanted-order state transitions: Open is the only non-terminal state, so any
        /// transition out of it (Fulfilled/Expired/Cancelled) is legal. Nothing transitions once an
        /// order has left Open - every other state here is terminal.
        /// </summary>
        public static bool IsLegalOrderTransition(string fromStatus, string toStatus)
        {
            if (string.IsNullOrEmpty(fromStatus) || string.IsNullOrEmpty(toStatus))
            {
                return false;
            }

            if (string.Equals(fromStatus, toStatus, StringComparison.Ordinal))
            {
                return false;
            }

            // Once an order leaves Open, every transition is refused, including back to Open.
            return string.Equals(fromStatus, "Open", StringComparison.Ordinal)
                && (string.Equals(toStatus, "Fulfilled", StringComparison.Ordinal)
                    || string.Equals(toStatus, "Expired", StringComparison.Ordinal)
                    || string.Equals(toStatus, "Cancelled", StringComparison.Ordinal));
        }

        /// <summary>
        /// Case-insensitive substring match across a listing's free-text fields (shop name,
        /// description, and both item-description fields) - the span /market list's optional
        /// filter argument covers.
        /// </summary>
        public static bool MatchesListingFilter(MarketListingRecord record, string filterText)
        {
            if (record == null)
            {
                return false;
            }

            if (string.IsNullOrEmpty(filterText))
            {
                return true;
            }

            string trimmed = filterText.Trim();
            if (trimmed.Length == 0)
            {
                return true;
            }

            return ContainsIgnoreCase(record.ShopName, trimmed)
                || ContainsIgnoreCase(record.Description, trimmed)
                || ContainsIgnoreCase(record.OffersItemsText, trimmed)
                || ContainsIgnoreCase(record.WantsItemsText, trimmed);
        }

        /// <summary>
        /// Case-insensitive substring match across a wanted order's free-text fields (item
        /// description, quantity, offered payment) - same shape as MatchesListingFilter.
        /// </summary>
        public static bool MatchesOrderFilter(WantedOrderRecord record, string filterText)
        {
            if (record == null)
            {
                return false;
            }

            if (string.IsNullOrEmpty(filterText))
            {
                return true;
            }

            string trimmed = filterText.Trim();
            if (trimmed.Length == 0)
            {
                return true;
            }

            return ContainsIgnoreCase(record.ItemDescription, trimmed)
                || ContainsIgnoreCase(record.QuantityDescription, trimmed)
                || ContainsIgnoreCase(record.OfferedPayment, trimmed);
        }

        private static bool ContainsIgnoreCase(string haystack, string needle)
        {
            // Null or empty fields never match, so a record with all fields empty matches only an
            // empty filter.
            if (string.IsNullOrEmpty(haystack))
            {
                return false;
            }

            return haystack.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Whether a single listing is visible to a given viewer - a GuildOnly listing is only
        /// shown to viewers whose GuildId matches the listing's. Every other visibility value is
        /// shown to everyone.
        /// </summary>
        public static bool IsVisibleTo(MarketListingRecord record, string viewerGuildId)
        {
            if (record == null)
            {
                return false;
            }

            // The visibility check ignores case, but the guild comparison below is ordinal and
            // case-sensitive.
            if (!string.Equals(record.Visibility, "GuildOnly", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // A GuildOnly listing with no GuildId is hidden from everyone, including viewers who
            // also have no guild.
            return !string.IsNullOrEmpty(record.GuildId)
                && string.Equals(record.GuildId, viewerGuildId, StringComparison.Ordinal);
        }
    }
}
