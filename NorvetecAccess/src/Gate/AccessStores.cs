/*
 * Holds the two persistent stores the gate uses, both obtained through NorvetecCore.OpenStore.
 * Until Open runs, both properties are null.
 */
using Norvetec.Core;
using Norvetec.Core.Persistence;
using Norvetec.Access.Data;

namespace Norvetec.Access.Gate;

/// <summary>
/// The two per-saved-server stores Access.Gate transacts against: Links maps
/// identity -> Discord link, Bans is who gets refused. Both key on the stable player
/// identity string.
/// </summary>
public static class AccessStores
{
    /// <summary>
    /// Private setters, so only Open assigns these.
    /// </summary>
    public static IPersistentStore<DiscordLink> Links { get; private set; }
    public static IPersistentStore<BanRecord> Bans { get; private set; }

    /// <summary>
    /// Opens both stores.
    /// </summary>
    public static void Open()
    {
        Links = NorvetecCore.OpenStore<DiscordLink>("Access");
        Bans = NorvetecCore.OpenStore<BanRecord>("Access");
    }
}
