using System;
using System.Collections.Generic;
using Norvetec.Core.Identity;
using UnityEngine;

namespace Norvetec.Core.Locations
{
    /// <summary>Kinds of claim. Persisted by name, so a rename makes saved claims of that kind skip on load.</summary>
    public enum LocationType
    {
        MarketStall,
        RentalProperty,
        DuelArena,
        GuildHall,
        ProtectedZone,
    }

    /// <summary>A circular claim owned by one player or one guild.</summary>
    public interface IRegisteredLocation
    {
        string LocationId { get; }
        LocationType Type { get; }
        StablePlayerId OwnerPlayerId { get; }
        string OwnerGuildId { get; }
        Vector3 CenterPosition { get; }
        float Radius { get; }
        DateTime? GroupLastActivityUtc { get; }
    }

    public interface ILocationRegistry
    {
        IRegisteredLocation Register(LocationType type, StablePlayerId ownerPlayer, string ownerGuildId, Vector3 center, float radius, bool isPublic);
        IEnumerable<IRegisteredLocation> GetByType(LocationType type);
        /// <summary>Claims containing the point, smallest first.</summary>
        IEnumerable<IRegisteredLocation> GetAt(Vector3 position);
        IRegisteredLocation GetById(string locationId);
        void Remove(string locationId);
        void TransferOwnership(string locationId, StablePlayerId newOwnerPlayer, string newOwnerGuildId);
        void UpdateGroupActivity(string locationId, DateTime activityUtc);
    }
}
