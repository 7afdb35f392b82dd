using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Norvetec.Core.Identity;

namespace Norvetec.Core.Networking
{
    /// <summary>
    /// Checks run cheapest and structural first; the rate check is last so malformed or unknown
    /// envelopes never create rate buckets.
    /// </summary>
    public class MessageValidator : IMessageValidator
    {
        /// <summary>
        /// Rate-limit knob: maximum messages accepted per
        /// (sender, category) pair within one one-second window. A
        /// single hardcoded value for v1 - a config knob can be added
        /// later if a legitimate feature ever needs to exceed it.
        /// </summary>
        public const int MaxMessagesPerCategoryPerSecond = 20;

        /// <summary>
        /// The suite's categories. Grows only by adding a
        /// name here AND registering a handler - an envelope in an
        /// unknown category is rejected (UnknownCategory), never
        /// blind-routed.
        /// </summary>
        public static readonly string[] KnownCategories =
        {
            "Core",
            "Access",
            "VoiceChat",
            "Protection",
            "Guilds",
            "Economy",
            "Duels",
            "Admin",
        };

        private readonly ManualLogSource _log;

        // Rate-limit bucket bookkeeping - (sender, category) pairs from
        // players who have left are pruned periodically so this never
        // grows without bound over a server's uptime.
        private const double PruneIntervalSeconds = 60;
        /// <summary>
        /// Equal to the prune interval, so a bucket idle for a minute is dropped on the next prune.
        /// </summary>
        private const double StaleAfterSeconds = 60;

        private class RateWindow { public System.DateTime WindowStartUtc; public int Count; }
        private readonly Dictionary<string, RateWindow> _rate = new Dictionary<string, RateWindow>();
        private readonly object _gate = new object();
        private System.DateTime _lastPruneUtc = System.DateTime.MinValue;

        public MessageValidator(ManualLogSource log)
        {
            _log = log;
        }

        public ValidationResult Validate(MessageEnvelope envelope)
        {
            // Only version 1 is accepted; any other value is rejected before the header is
            // inspected.
            if (envelope.ProtocolVersion != 1)
                return ValidationResult.WrongProtocolVersion;

            if (string.IsNullOrEmpty(envelope.Category) || string.IsNullOrEmpty(envelope.MessageType))
                return ValidationResult.MalformedHeader;

            // Category matching is exact and case-sensitive: "core" is an unknown category.
            if (Array.IndexOf(KnownCategories, envelope.Category) < 0)
                return ValidationResult.UnknownCategory;

            // IsValid is the single rule for a usable sender.
            if (!envelope.SenderId.IsValid)
                return ValidationResult.InvalidSender;

            // PayloadBytes can be null (a zero-payload message)
            if (envelope.PayloadBytes != null && envelope.PayloadBytes.Length > 16384)
                return ValidationResult.PayloadTooLarge;

            // Counting happens only after all other checks pass, so rejected envelopes do not
            // consume a sender's quota.
            if (!CheckRate(envelope))
                return ValidationResult.RateLimited;

            return ValidationResult.Ok;
        }

        private bool CheckRate(MessageEnvelope envelope)
        {
            // Sender and category together form the bucket, so one player's limit is 20 per second
            // in each category separately.
            string key = envelope.SenderId.Value + "|" + envelope.Category;
            System.DateTime now = System.DateTime.UtcNow;

            lock (_gate)
            {
                RateWindow window;
                if (!_rate.TryGetValue(key, out window))
                {
                    // A sender's first message opens its window and is always allowed.
                    _rate[key] = new RateWindow { WindowStartUtc = now, Count = 1 };
                    return true;
                }

                // New one-second window for this pair
                if ((now - window.WindowStartUtc).TotalSeconds >= 1.0)
                {
                    // Fixed window, not sliding: 20 messages at 0.99s and 20 more at 1.0s are all
                    // accepted.
                    window.WindowStartUtc = now;
                    window.Count = 1;
                    return true;
                }

                // Rejected messages still increment the count, but it resets with the next window.
                window.Count++;
                bool allowed = window.Count <= MaxMessagesPerCategoryPerSecond;
                // Pruning is only reached on this path, so a server whose buckets never hit a
                // second message in a window never prunes.
                PruneStaleIfDue(now);
                return allowed;
            }
        }

        /// <summary>
        /// Drops rate-limit buckets that have been idle longer than
        /// StaleAfterSeconds - at most once every PruneIntervalSeconds,
        /// and only from CheckRate's already-held lock, so the extra
        /// bookkeeping is bounded and never a second concurrent walk
        /// of the dictionary.
        /// </summary>
        private void PruneStaleIfDue(System.DateTime now)
        {
            // _lastPruneUtc starts at MinValue, so the first call always prunes.
            if ((now - _lastPruneUtc).TotalSeconds < PruneIntervalSeconds) return;
            _lastPruneUtc = now;

            List<string> stale = null;
            // Stale keys are collected first because removing during enumeration of a Dictionary
            // throws.
            foreach (KeyValuePair<string, RateWindow> kv in _rate)
            {
                // A bucket idle WAY past its own window is dead weight -
                // its sender has stopped talking entirely.
                if ((now - kv.Value.WindowStartUtc).TotalSeconds >= StaleAfterSeconds)
                {
                    if (stale == null) stale = new List<string>();
                    stale.Add(kv.Key);
                }
            }

            if (stale == null) return;
            foreach (string key in stale)
                _rate.Remove(key);

            if (_log != null && stale.Count > 0)
                _log.LogInfo("[Core] MessageValidator pruned " + stale.Count
                    + " stale rate-limit entr" + (stale.Count == 1 ? "y" : "ies") + ".");
        }
    }
}
