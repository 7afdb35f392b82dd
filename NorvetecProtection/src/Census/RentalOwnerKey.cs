/*
 * Builds and recognises synthetic owner keys for rental locations by prefixing the location id,
 * and strips that prefix to recover the id.
 */
using System;

namespace Norvetec.Protection.Census
{
    /// <summary>
    /// Helper for the synthetic per-rental owner key used by the piece census.
    /// Format: <c>rental_&lt;locationId&gt;</c>.
    /// </summary>
    public static class RentalOwnerKey
    {
        private const string Prefix = "rental_";

        public static string For(string locationId)
        {
            return Prefix + (locationId ?? string.Empty);
        }

        public static bool IsRentalKey(string ownerKey)
        {
            return !string.IsNullOrEmpty(ownerKey) && ownerKey.StartsWith(Prefix, StringComparison.Ordinal);
        }

        public static bool TryGetLocationId(string ownerKey, out string locationId)
        {
            if (IsRentalKey(ownerKey))
            {
                // Example: "rental_x12" yields "x12"; the ordinal prefix check keeps other owner
                // keys, such as group keys, from matching.
                locationId = ownerKey.Substring(Prefix.Length);
                return true;
            }
            locationId = null;
            return false;
        }
    }
}
