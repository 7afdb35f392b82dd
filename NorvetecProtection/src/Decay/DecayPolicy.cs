using System;

namespace Norvetec.Protection.Decay
{
    /// <summary>
    /// The three offline-warning thresholds (50% / 80% / 100% of the ACTIVE window).
    /// Values ascend so an escalation check is simply "current &gt; previous".
    /// </summary>
    public enum DecayVerdict
    {
        None = 0,
        Warn50 = 1,
        Warn80 = 2,
        Warn100 = 3
    }

    /// <summary>
    /// Pure decay policy: window length and owner last-seen -> the highest threshold
    /// actually crossed.
    /// </summary>
    public static class DecayPolicy
    {
        /// <summary>
        /// Checks run from the highest threshold down, so the first match is the highest one
        /// crossed. With a 10-day window, 9 days offline gives Warn80 (at least 8, under 10) and
        /// exactly 10 days gives Warn100.
        /// </summary>
        public static DecayVerdict Evaluate(DateTime? ownerLastSeenUtc, DateTime nowUtc, double windowDays)
        {
            if (windowDays <= 0) return DecayVerdict.None;  // window off
            if (ownerLastSeenUtc == null) return DecayVerdict.None;  // no data -> never punish
            // TotalDays is fractional, so 4.99 days in a 10-day window stays None and 5.0 reaches
            // Warn50.
            double daysOffline = (nowUtc - ownerLastSeenUtc.Value).TotalDays;
            if (daysOffline < 0) return DecayVerdict.None;             // clock skew / future timestamp
            if (daysOffline >= windowDays) return DecayVerdict.Warn100;
            if (daysOffline >= windowDays * 0.8) return DecayVerdict.Warn80;
            if (daysOffline >= windowDays * 0.5) return DecayVerdict.Warn50;
            return DecayVerdict.None;
        }

        /// <summary>True when warnings should go out: current verdict outranks what was already announced.</summary>
        public static bool IsEscalation(DecayVerdict previous, DecayVerdict current)
        {
            // This relies on the ascending enum values. A verdict that drops (the owner came back)
            // never counts as an escalation, so re-announcing a lower level needs the stored
            // verdict to be rewritten first.
            return current > previous;
        }

        /// <summary>
        /// In-world chat text for a verdict; null for None.
        /// </summary>
        public static string NoticeText(DecayVerdict verdict, string prefabSummary, int windowDays)
        {
            // windowDays is an int here while Evaluate takes a double, so the callers round or
            // truncate it for display.
            switch (verdict)
            {
                case DecayVerdict.Warn50:
                    return "Norvetec notice: you have not been seen in a while. Your builds (" + prefabSummary + ") will be reviewed for decay if this continues toward " + windowDays + " days offline.";
                case DecayVerdict.Warn80:
                    return "Norvetec notice: getting close now. Your builds (" + prefabSummary + ") are approaching the " + windowDays + "-day offline mark for a decay review. Log in to reset this.";
                case DecayVerdict.Warn100:
                    return "Norvetec notice: you have passed " + windowDays + " days offline. Your builds (" + prefabSummary + ") are now eligible for removal by this server. Log in to reset this.";
                default:
                    return null;
            }
        }
    }
}
