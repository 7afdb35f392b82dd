using System;

namespace Norvetec.Guilds.Data
{
    /// <summary>
    /// Granular per-rank permissions, combinable as flags.
    /// </summary>
    [Flags]
    public enum GuildPermission
    {
        None                = 0,
        InviteMembers       = 1 << 0,
        KickMembers         = 1 << 1,
        PromoteDemote       = 1 << 2,
        EditCharter         = 1 << 3,
        ManageAnnouncements = 1 << 4,
        /// <summary>Relocating the hall / designating a new hall holder.</summary>
        ManageHall          = 1 << 5,
        Disband             = 1 << 6,
        /// <summary>
        /// Each flag is a single distinct bit, so ranks combine them with | and test them with
        /// &amp;.
        /// </summary>
        OfficerChat         =1 << 7,
        HallContainers      = 1 << 8,
        ManageTreasury      = 1 << 9,

        /// <summary>Convenience union for the default Founder rank template.</summary>
        AllFounderPermissions =
            InviteMembers | KickMembers | PromoteDemote | EditCharter | ManageAnnouncements |
            ManageHall | Disband | OfficerChat | HallContainers | ManageTreasury,
    }
}
