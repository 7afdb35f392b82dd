using System;
using System.Collections.Generic;

namespace Norvetec.Core.ModCheck
{
    /// <summary>
    /// Pure decision engine for the client mod-presence check.
    /// No UnityEngine/Valheim/BepInEx dependencies - deliberately
    /// dependency-free and fully unit-testable, same discipline as
    /// JsonPersistentStore.SanitizeKey. ModCheckService owns all side effects
    /// (RPC sends, kick calls, HUD messages); this class only answers
    /// "should X happen for these inputs".
    /// </summary>
    public static class ModCheckPolicy
    {
        /// <summary>
        /// True once graceSeconds is at least half elapsed and no warning
        /// was given yet - the single mid-grace notice point. Never
        /// re-warns (alreadyWarned gate), never fires at grace 0 or below.
        /// </summary>
        public static bool ShouldWarn(double elapsedSeconds, double graceSeconds, bool alreadyWarned)
        {
            if (alreadyWarned) return false;
            // Grace of 0 or less turns warning and kicking off entirely.
            if (graceSeconds <= 0) return false;
            // E.g. a 600-second grace warns from 300 seconds on.
            return elapsedSeconds >= graceSeconds / 2.0;
        }

        /// <summary>True once graceSeconds has fully elapsed. Never fires at grace 0.</summary>
        public static bool ShouldKick(double elapsedSeconds, double graceSeconds)
        {
            if (graceSeconds <= 0) return false;
            // Inclusive: at exactly 600 of 600 seconds the kick fires.
            return elapsedSeconds >= graceSeconds;
        }

        /// <summary>
        /// Parses a client's version-report payload - a single string of
        /// "GUID=Version;GUID=Version". Invalid pairs (no '=', empty guid,
        /// empty version, oversized parts) are skipped silently: a
        /// malformed report is treated as simply not containing that
        /// entry, never as a crash or a rejected join. Lookup is
        /// case-insensitive.
        /// </summary>
        public static Dictionary<string, string> ParseVersions(string payload)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(payload)) return result;

            string[] pairs = payload.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string raw in pairs)
            {
                int eq = raw.IndexOf('=');
                // Rejects "=x" (empty guid) and "x=" (empty version) before any substring work.
                if (eq <= 0 || eq >= raw.Length - 1) continue;

                string guid = raw.Substring(0, eq).Trim();
                string version = raw.Substring(eq + 1).Trim();
                if (guid.Length == 0 || version.Length == 0) continue;
                if (guid.Length > 128 || version.Length > 32) continue; // sanity cap, never a hard reject

                // A repeated GUID keeps the last version given.
                result[guid] = version;
            }
            return result;
        }

        /// <summary>
        /// Returns the required GUIDs (from a comma/semicolon-separated
        /// config value) the client's version report is MISSING. An absent
        /// or empty report is simply "everything missing" - the caller's
        /// grace timer decides what that ultimately means, not this method.
        /// </summary>
        public static List<string> MissingRequired(Dictionary<string, string> versions, string requiredCsv)
        {
            var missing = new List<string>();
            if (string.IsNullOrWhiteSpace(requiredCsv)) return missing;

            // Required names are trimmed and looked up case-insensitively, matching ParseVersions'
            // comparer.
            string[] required = requiredCsv.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string raw in required)
            {
                string guid = raw.Trim();
                if (guid.Length == 0) continue;
                // A null version map counts every required GUID as missing.
                if (versions == null || !versions.ContainsKey(guid))
                    missing.Add(guid);
            }
            return missing;
        }
    }
}
