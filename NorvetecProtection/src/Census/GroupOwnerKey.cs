using System;

namespace Norvetec.Protection.Census
{
    /// <summary>
    /// Helper for the synthetic per-group owner key used by the piece census.
    /// Group-held pieces have no concrete StablePlayerId, but they still need
    /// a stable key in the revision ledger and destruction-candidate roster.
    /// Format: <c>guild_&lt;guildId&gt;</c>.
    /// </summary>
    public static class GroupOwnerKey
    {
        private const string Prefix = "guild_";

        public static string For(string guildId)
        {
            // A null id gives "guild_", which IsGroupKey still accepts, with an empty id.
            return Prefix + (guildId ?? string.Empty);
        }

        public static bool IsGroupKey(string ownerKey)
        {
            return !string.IsNullOrEmpty(ownerKey) && ownerKey.StartsWith(Prefix, StringComparison.Ordinal);
        }

        public static bool TryGetGuildId(string ownerKey, out string guildId)
        {
            if (IsGroupKey(ownerKey))
            {
                // Everything after the prefix is returned as is, including further underscores.
                guildId = ownerKey.Substring(Prefix.Length);
                return true;
            }
            guildId = null;
            return false;
        }
    }
}
