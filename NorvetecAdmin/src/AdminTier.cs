/*
 * Defines admin tiers ordered by rights, so handlers can gate with < and >=, plus a
 * case-insensitive parser. The parser maps anything unrecognised, including null or empty text, to
 * None.
 */
using System;

namespace Norvetec.Admin
{
    public enum AdminTier
    {
        None = 0,
        Skald = 1,
        Hersir = 2,
        Jarl = 3
    }

    public static class AdminTierParser
    {
        public static AdminTier Parse(string tier)
        {
            if (string.Equals(tier, "Jarl", StringComparison.OrdinalIgnoreCase)) return AdminTier.Jarl;
            if (string.Equals(tier, "Hersir", StringComparison.OrdinalIgnoreCase)) return AdminTier.Hersir;
            if (string.Equals(tier, "Skald", StringComparison.OrdinalIgnoreCase)) return AdminTier.Skald;
            return AdminTier.None;
        }
    }
}
