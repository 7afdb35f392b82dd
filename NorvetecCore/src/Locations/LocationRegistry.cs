/*
 * Keeps the claimed map areas in memory, keyed by location id, and mirrors each change to an
 * IPersistentStore through a flat DTO. The constructor reloads every stored record, and Register,
 * TransferOwnership and Remove write through to the store as they change the dictionary. Register
 * refuses overlapping claims on the horizontal plane unless the new type may nest inside the
 * existing one. All reads and writes of the dictionary take the same lock, and queries return
 * copied lists of the live, mutable records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Norvetec.Core.Identity;
using Norvetec.Core.Persistence;
using UnityEngine;

namespace Norvetec.Core.Locations
{
    /// <summary>Current mutable implementation of IRegisteredLocation.</summary>
    public class RegisteredLocation : IRegisteredLocation
    {
        public string LocationId { get; set; }
        public LocationType Type { get; set; }
        /// <summary>
        /// Holds the default (invalid) id when a guild owns the location; Register and
        /// TransferOwnership require exactly one of this and OwnerGuildId.
        /// </summary>
        public StablePlayerId OwnerPlayerId { get; set; }
        public string OwnerGuildId { get; set; }
        public Vector3 CenterPosition { get; set; }
        public float Radius { get; set; }
        public DateTime RegisteredAtUtc { get; set; }
        public bool IsPublic { get; set; }
        /// <summary>
        /// Not part of PersistedLocationRecord, so it is null after a restart until
        /// UpdateGroupActivity sets it again.
        /// </summary>
        public DateTime? GroupLastActivityUtc { get; set; }
    }

    /// <summary>Flat primitive-only DTO for disk persistence, mapped to/from RegisteredLocation
    /// at the persistence boundary.</summary>
    public class PersistedLocationRecord : ISchemaVersioned
    {
        /// <summary>
        /// ToDto stamps CurrentSchemaVersion here; the constructor does not read it back.
        /// </summary>
        public int SchemaVersion { get; set; }
        public string LocationId { get; set; }
        public string LocationType { get; set; }
        /// <summary>
        /// Empty for guild-owned locations, because ToDto writes StablePlayerId.Value, which is
        /// string.Empty for an invalid id; FromPersistedString turns that back into the default id
        /// on load.
        /// </summary>
        public string OwnerPlayerIdValue { get; set; }
        public string OwnerGuildId { get; set; }
        public float CenterX { get; set; }
        public float CenterY { get; set; }
        public float CenterZ { get; set; }
        public float Radius { get; set; }
        public DateTime RegisteredAtUtc { get; set; }
        public bool IsPublic { get; set; }
    }

    /// <summary>Registry of claimed locations. Registrations and ownership changes are persisted
    /// through IPersistentStore as they happen.</summary>
    public class LocationRegistry : ILocationRegistry
    {
        /// <summary>
        /// Written into each DTO by ToDto.
        /// </summary>
        public const int CurrentSchemaVersion = 1;

        private readonly IPersistentStore<PersistedLocationRecord> _store;
        private readonly BepInEx.Logging.ManualLogSource _log;

        private readonly Dictionary<string, RegisteredLocation> _locations = new Dictionary<string, RegisteredLocation>();
        private readonly object _gate = new object();

        // Which already-registered types a new registration of the given type is allowed to nest
        // inside the spatial extent of, despite the overlap refusal. Anything not listed stays
        // fully disjoint.
        private static readonly Dictionary<LocationType, LocationType[]> NestableInside = new Dictionary<LocationType, LocationType[]>
        {
            { LocationType.MarketStall, new[] { LocationType.GuildHall, LocationType.ProtectedZone } },
            { LocationType.RentalProperty, new[] { LocationType.GuildHall, LocationType.ProtectedZone } },
            { LocationType.DuelArena, new LocationType[0] },
            { LocationType.GuildHall, new[] { LocationType.ProtectedZone } },
            { LocationType.ProtectedZone, new LocationType[0] },
        };

        public LocationRegistry(IPersistentStore<PersistedLocationRecord> store, BepInEx.Logging.ManualLogSource log)
        {
            _store = store;
            _log = log;
            // The dictionary key comes from record.LocationId, not the store key, and a null
            // record is skipped.
            foreach (string key in _store.ListKeys(string.Empty))
            {
                PersistedLocationRecord record = _store.Load(key);
                if (record == null) continue;
                LocationType type;
                // LocationType is stored as the enum name by ToDto, so a name that no longer
                // exists in the enum fails to parse and the record is left out of memory but stays
                // in the store.
                if (!Enum.TryParse(record.LocationType, out type))
                {
                    if (_log != null) _log.LogWarning("[Core] Location '" + key + "' has unknown type '" + record.LocationType + "'; skipped.");
                    continue;
                }
                _locations[record.LocationId] = new RegisteredLocation
                {
                    LocationId = record.LocationId,
                    Type = type,
                    OwnerPlayerId = StablePlayerId.FromPersistedString(record.OwnerPlayerIdValue),
                    OwnerGuildId = record.OwnerGuildId,
                    CenterPosition = new Vector3(record.CenterX, record.CenterY, record.CenterZ),
                    Radius = record.Radius,
                    RegisteredAtUtc = record.RegisteredAtUtc,
                    IsPublic = record.IsPublic,
                };
            }
            if (_log != null) _log.LogInfo("[Core] LocationRegistry restored " + _locations.Count + " location(s) from disk.");
        }

        private static PersistedLocationRecord ToDto(RegisteredLocation loc)
        {
            return new PersistedLocationRecord
            {
                SchemaVersion = CurrentSchemaVersion,
                LocationId = loc.LocationId,
                LocationType = loc.Type.ToString(),
                OwnerPlayerIdValue = loc.OwnerPlayerId.Value,
                OwnerGuildId = loc.OwnerGuildId,
                CenterX = loc.CenterPosition.x,
                CenterY = loc.CenterPosition.y,
                CenterZ = loc.CenterPosition.z,
                Radius = loc.Radius,
                RegisteredAtUtc = loc.RegisteredAtUtc,
                IsPublic = loc.IsPublic,
            };
        }

        private void Persist(RegisteredLocation loc)
        {
            try { _store.Save(loc.LocationId, ToDto(loc)); }
            catch (Exception ex) { if (_log != null) _log.LogError("[Core] Could not persist location '" + loc.LocationId + "': " + ex.Message); }
        }

        public IRegisteredLocation Register(LocationType type, StablePlayerId ownerPlayer, string ownerGuildId, Vector3 center, float radius, bool isPublic)
        {
            // Checked before taking the lock, so invalid arguments never touch the dictionary or
            // the store.
            if (radius <= 0f) throw new ArgumentException("radius must be positive");
            // Explicit owner model: a location's owner is either a player or a guild,
            // never both or neither.
            bool hasPlayer = ownerPlayer.IsValid;
            bool hasGuild = !string.IsNullOrEmpty(ownerGuildId);
            // Equality of the two flags catches both cases at once: true == true means both owners
            // were given, false == false means neither.
            if (hasPlayer == hasGuild) throw new ArgumentException("A location must have exactly one owner: a player or a guild, not both and not neither.");

            lock (_gate)
            {
                // Overlap refusal: reject any registration whose extent intersects an existing
                // one, unless the new type may nest inside the existing type per NestableInside.
                foreach (RegisteredLocation existing in _locations.Values)
                {
                    // Every existing claim is checked, so one refusing neighbour is enough to
                    // throw, even if another existing claim would allow nesting.
                    if (!Overlaps(existing, center, radius)) continue;
                    // Nesting is one-way: a MarketStall may be registered inside an existing
                    // GuildHall, but a GuildHall cannot be registered over an existing
                    // MarketStall, because GuildHall's list does not contain MarketStall.
                    if (IsNestableIn(type, existing.Type)) continue;
                    throw new InvalidOperationException("That area overlaps an existing " + existing.Type + " claim.");
                }

                var record = new RegisteredLocation
                {
                    LocationId = Guid.NewGuid().ToString("N"),
                    Type = type,
                    OwnerPlayerId = ownerPlayer,
                    OwnerGuildId = ownerGuildId,
                    CenterPosition = center,
                    Radius = radius,
                    RegisteredAtUtc = DateTime.UtcNow,
                    IsPublic = isPublic,
                };
                _locations[record.LocationId] = record;
                // Persist runs inside the lock, so a concurrent Register sees the new entry before
                // its own overlap check; a failed save is only logged, and the entry stays in
                // memory.
                Persist(record);
                return record;
            }
        }

        /// <summary>
        /// A type with no entry in NestableInside is never nestable.
        /// </summary>
        private static bool IsNestableIn(LocationType inner, LocationType outer)
        {
            LocationType[] allowed;
            return NestableInside.TryGetValue(inner, out allowed) && Array.IndexOf(allowed, outer) >= 0;
        }

        /// <summary>
        /// Compares circles on the X/Z plane only and ignores height. The test is strict, so
        /// touching circles do not overlap: existing (0,0,0) radius 10 against new (15,0,0) radius
        /// 5 gives 225 &lt; 225, which is false, so the claim is allowed.
        /// </summary>
        private static bool Overlaps(RegisteredLocation existing, Vector3 center, float radius)
        {
            float dx = existing.CenterPosition.x - center.x;
            float dz = existing.CenterPosition.z - center.z;
            float minDist = existing.Radius + radius;
            return (dx * dx + dz * dz) < (minDist * minDist);
        }

        public IEnumerable<IRegisteredLocation> GetByType(LocationType type)
        {
            // ToList copies the matches inside the lock, so callers can enumerate without holding
            // it, though the elements are the live records.
            lock (_gate) return _locations.Values.Where(l => l.Type == type).Cast<IRegisteredLocation>().ToList();
        }

        public IEnumerable<IRegisteredLocation> GetAt(Vector3 position)
        {
            // Containment is inclusive: a point exactly on the edge counts as inside. Results are
            // sorted by ascending radius, so a nested stall comes before the hall that encloses
            // it.
            lock (_gate) return _locations.Values.Where(l => {
                float dx = l.CenterPosition.x - position.x, dz = l.CenterPosition.z - position.z;
                return dx * dx + dz * dz <= l.Radius * l.Radius;
            }).OrderBy(l => l.Radius).Cast<IRegisteredLocation>().ToList(); // smallest (most specific) first
        }

        public void TransferOwnership(string locationId, StablePlayerId newOwnerPlayer, string newOwnerGuildId)
        {
            bool hasPlayer = newOwnerPlayer.IsValid;
            bool hasGuild = !string.IsNullOrEmpty(newOwnerGuildId);
            // Validated like Register, before the lock, so a bad owner leaves the record
            // untouched.
            if (hasPlayer == hasGuild) throw new ArgumentException("A location must have exactly one owner: a player or a guild.");
            lock (_gate)
            {
                RegisteredLocation record;
                // The null coalescing is there because Dictionary throws on a null key; mapping
                // null to empty turns it into an ordinary miss.
                if (!_locations.TryGetValue(locationId ?? string.Empty, out record)) throw new InvalidOperationException("No such location.");
                record.OwnerPlayerId = newOwnerPlayer;
                record.OwnerGuildId = newOwnerGuildId;
                Persist(record);
            }
        }

        public void Remove(string locationId)
        {
            lock (_gate)
            {
                // The store is touched only when an in-memory entry was actually removed.
                if (_locations.Remove(locationId ?? string.Empty))
                {
                    _store.Delete(locationId);
                }
            }
        }

        public IRegisteredLocation GetById(string locationId)
        {
            lock (_gate)
            {
                RegisteredLocation record;
                return _locations.TryGetValue(locationId ?? string.Empty, out record) ? record : null;
            }
        }

        public void UpdateGroupActivity(string locationId, DateTime activityUtc)
        {
            lock (_gate)
            {
                RegisteredLocation record;
                if (_locations.TryGetValue(locationId ?? string.Empty, out record))
                {
                    // Unknown ids are ignored here rather than throwing, unlike TransferOwnership.
                    record.GroupLastActivityUtc = activityUtc;
                    // Kept in memory only; not persisted.
                }
            }
        }
    }
}
