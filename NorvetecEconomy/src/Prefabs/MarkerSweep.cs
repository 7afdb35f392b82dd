using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Norvetec.Core;
using Norvetec.Core.Identity;
using Norvetec.Economy.Data;

namespace Norvetec.Economy.Prefabs
{
    /// <summary>
    /// <para>Server-side authority sweep for the two marker prefabs
    /// (NorvetecMarketStallMarker and NorvetecTreasury). The sweep is ticked
    /// from <c>EconomyPlugin.Update()</c> and walks every loaded ZDO of each
    /// prefab via <c>GetAllZDOsWithPrefabIterative</c>.</para>
    /// <para>
    /// Idempotency and cross-restart dedupe: each registered marker's
    /// <see cref="ZDO.m_uid"/> is persisted as a binding record in
    /// <see cref="EconomyStores.MarkerBindings"/>; a sweep pass skips any ZDO
    /// already bound. A second record (<c>ZdoKeyListingId</c>/
    /// <c>ZdoKeyTreasuryId</c> on the ZDO itself) covers the gap where a
    /// binding-save throws while the listing/treasury registration still
    /// succeeded.
    /// </para>
    /// <para>
    /// Deregistration: each pass lists persisted bindings and deregisters any
    /// whose ZDO is no longer among the current pass's live set, so orphan
    /// stall records do not accumulate. The first pass after boot never reaps,
    /// and reaping stays off for a minute after that first pass.
    /// </para>
    /// </summary>
    internal static class MarkerSweep
    {
        // These ZDO key names live here so the sweep reads and writes the same
        // keys as the marker behaviours.
        private const string ZdoKeyListingId = "NorvetecEconomy_ListingId";
        private const string ZdoKeyLocationId = "NorvetecEconomy_LocationId";
        private const string ZdoKeyTreasuryId = "NorvetecEconomy_TreasuryId";

        private static ManualLogSource Log => EconomyPlugin.Log;

        // ZDO UIDs this boot's sweep already logged a registration failure for - never
        // reset within a run, so a permanently un-registerable marker logs ONCE instead
        // of on every sweep.
        private static readonly HashSet<ZDOID> _loggedFailures = new HashSet<ZDOID>();

        private static float _firstSweepAt = -1f;

        /// <summary>Called from <c>EconomyPlugin.Update()</c> - every tick is authority-gated and store-gated.</summary>
        internal static void Tick()
        {
            try
            {
                if (!EconomyService.IsServerAuthority())
                {
                    return;
                }
                if (ZDOMan.instance == null || ZNetScene.instance == null)
                {
                    return;
                }

                // History and the online map are built once per tick and shared by both prefab
                // sweeps, so every marker in a pass resolves against the same snapshot.
                var history = TryGetPlayerHistory();
                var onlineByPlayerId = BuildOnlinePlayerIdMap();

                // Both prefabs add to one live set, so a binding of either kind counts as live if
                // its ZDO appears under either prefab name.
                var liveKeys = new HashSet<string>();
                bool stallsComplete = SweepPrefab(
                    "NorvetecMarketStallMarker",
                    history,
                    onlineByPlayerId,
                    (zdo, owner) => RegisterStall(zdo, owner),
                    liveKeys);
                bool treasuriesComplete = SweepPrefab(
                    "NorvetecTreasury",
                    history,
                    onlineByPlayerId,
                    (zdo, owner) => RegisterTreasury(zdo, owner),
                    liveKeys);

                // Reaping runs last, after both sweeps have filled the live set; running it
                // earlier, or after an enumeration that did not finish, would treat every marker
                // it missed as destroyed.
                if (stallsComplete && treasuriesComplete)
                {
                    ReapDestroyedMarkers(liveKeys);
                }
            }
            catch (Exception ex)
            {
                // A failure anywhere in the tick is logged and dropped, and the next Update tick
                // tries again from the start.
                Log?.LogWarning("[Economy] Marker sweep threw: " + ex.Message);
            }
        }

        /// <summary>
        /// Sweeps every loaded ZDO with the given prefab name, registering any
        /// not already bound. <paramref name="register"/> is called once per
        /// ZDO with the resolved placing player (possibly invalid). Returns false when the
        /// enumeration failed or stopped at its cap before walking every ZDO.
        /// </summary>
        private static bool SweepPrefab(
            string prefabName,
            List<ZNet.CrossNetworkUserInfo> history,
            Dictionary<long, StablePlayerId> onlineByPlayerId,
            Action<ZDO, StablePlayerId> register,
            HashSet<string> liveKeys)
        {
            // The enumeration advances its cursor across calls until it reports done;
            // the count cap bounds a runaway enumerator.
            var batch = new List<ZDO>();
            // The save index is the enumerator's cursor and starts at zero on every call, so each
            // tick walks the full set again.
            int saveIndex = 0;
            bool done;
            int callCount = 0;
            do
            {
                try
                {
                    done = ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefabName, batch, ref saveIndex);
                }
                catch (Exception ex)
                {
                    Log?.LogWarning($"[Economy] GetAllZDOsWithPrefabIterative('{prefabName}') failed: {ex.Message}");
                    return false;
                }
                callCount++;
            }
            while (!done && callCount < 10000);

            foreach (var zdo in batch)
            {
                if (zdo == null)
                {
                    continue;
                }
                // The key is added before registration is tried, so a marker whose registration
                // throws still counts as live and its binding is not reaped.
                liveKeys.Add(BindingKey(zdo));
                try
                {
                    var owner = ResolvePlacingPlayer(zdo, history, onlineByPlayerId);
                    // The register callback is always called, even when the owner is invalid; the
                    // callback decides whether to skip.
                    register(zdo, owner);
                }
                catch (Exception ex)
                {
                    // Logged once per object, not on every sweep - see _loggedFailures.
                    if (Log != null && _loggedFailures.Add(zdo.m_uid))
                    {
                        Log.LogWarning(
                            $"[Economy] Marker registration failed for one {prefabName} ({zdo.m_uid}) - reported once per object per boot:\n{ex}");
                    }
                }
            }
            return done;
        }

        private static string BindingKey(ZDO zdo)
        {
            // Colons are replaced so the ZDO id can be used as a store key, for example "123:45"
            // becomes "123_45". ZdoIdValue keeps the original form.
            return zdo.m_uid.ToString().Replace(":", "_");
        }

        private static bool AlreadyBound(ZDO zdo)
        {
            try
            {
                // Only a null result means unbound; any stored record counts, including the
                // rejected kinds.
                if (EconomyStores.MarkerBindings.Load(BindingKey(zdo)) != null)
                {
                    return true;
                }
            }
            catch
            {
                // If the binding store is unreadable, fall through to the
                // ZDO-key marker check so a transient read failure does not
                // cause a duplicate registration.
            }
            // Either ZDO key counts as bound for both prefabs, so a stall carrying a treasury id
            // is also skipped.
            if (!string.IsNullOrEmpty(zdo.GetString(ZdoKeyListingId, string.Empty)))
            {
                return true;
            }
            if (!string.IsNullOrEmpty(zdo.GetString(ZdoKeyTreasuryId, string.Empty)))
            {
                return true;
            }
            return false;
        }

        private static void Bind(ZDO zdo, string kind, string targetId, string zdoKey)
        {
            var binding = new MarkerBindingRecord
            {
                SchemaVersion = 1,
                ZdoIdValue = zdo.m_uid.ToString(),
                Kind = kind,
                TargetId = targetId,
                BoundAtUtc = DateTime.UtcNow,
            };
            try
            {
                EconomyStores.MarkerBindings.Save(BindingKey(zdo), binding);
            }
            catch (Exception ex)
            {
                // Not swallowed silently. The ZDO-key marker set below still
                // guards against re-registration.
                Log?.LogError(
                    $"[Economy] Could not persist marker binding for {zdo.m_uid} - it may re-register on the next boot: {ex.Message}");
            }

            // Ownership is taken before the ZDO write, and this happens even when the binding save
            // failed, so the ZDO-key guard still exists.
            TakeOwnership(zdo);
            try
            {
                // Rejected binds write an empty id here, which AlreadyBound does not count, so for
                // those pieces only the store record prevents a retry.
                zdo.Set(zdoKey, targetId);
            }
            catch
            {
                // Best-effort secondary guard only.
            }
        }

        /// <summary>
        /// Compares persisted marker bindings against the markers actually
        /// seen this sweep pass, and deregisters any binding whose ZDO is no
        /// longer present - so destroying a stall or Treasury does not leave
        /// its registered record behind permanently.
        /// </summary>
        private static void ReapDestroyedMarkers(HashSet<string> liveKeys)
        {
            // The first pass after boot never deletes - it only records when
            // sweeping started.
            if (_firstSweepAt < 0f)
            {
                // The first pass only records its start time and deletes nothing.
                _firstSweepAt = UnityEngine.Time.realtimeSinceStartup;
                return;
            }

            // Reaping stays off for a minute after the first pass.
            if (UnityEngine.Time.realtimeSinceStartup - _firstSweepAt < 60f)
            {
                return;
            }

            List<string> allKeys;
            try
            {
                // An empty prefix lists every binding, including the rejected ones. Those have no
                // matching branch below and are simply deleted once their piece is gone.
                allKeys = new List<string>(EconomyStores.MarkerBindings.ListKeys(string.Empty));
            }
            catch (Exception ex)
            {
                Log?.LogWarning("[Economy] Could not list marker bindings to reap: " + ex.Message);
                return;
            }
            foreach (var key in allKeys)
            {
                if (liveKeys.Contains(key))
                {
                    continue;
                }
                MarkerBindingRecord binding;
                try
                {
                    // A binding that cannot be read is skipped and left in place, so it is tried
                    // again on the next pass.
                    binding = EconomyStores.MarkerBindings.Load(key);
                }
                catch
                {
                    continue;
                }
                if (binding == null)
                {
                    continue;
                }
                try
                {
                    if (binding.Kind == "stall" && !string.IsNullOrEmpty(binding.TargetId))
                    {
                        // Load the record only to recover its LocationId for
                        // RemoveStallByLocationId.
                        var listing = EconomyStores.Listings.Load(binding.TargetId);
                        if (listing != null)
                        {
                            // If the listing is already gone, only the binding is deleted.
                            EconomyService.RemoveStallByLocationId(listing.LocationId);
                        }
                        Log?.LogInfo($"[Economy] Stall piece gone - deregistered listing {binding.TargetId}.");
                    }
                    else if (binding.Kind == "treasury" && !string.IsNullOrEmpty(binding.TargetId))
                    {
                        EconomyService.RemoveTreasury(binding.TargetId);
                        Log?.LogInfo($"[Economy] Treasury piece gone - deregistered {binding.TargetId}.");
                    }
                    // The binding is deleted only after deregistration succeeds; an exception
                    // above keeps it for a retry.
                    EconomyStores.MarkerBindings.Delete(key);
                }
                catch (Exception ex)
                {
                    // Deliberately keeps the binding so the next sweep pass
                    // retries, rather than deleting it after a failed
                    // deregistration and orphaning the listing/treasury record.
                    Log?.LogWarning($"[Economy] Reaping binding {key} failed (retried next sweep): {ex.Message}");
                }
            }
        }

        private static void RegisterStall(ZDO zdo, StablePlayerId owner)
        {
            if (AlreadyBound(zdo))
            {
                return;
            }
            // An unresolved owner is not bound, so the piece is tried again on every pass until
            // its placer can be resolved.
            if (!owner.IsValid)
            {
                Log?.LogWarning(
                    $"[Economy] Could not resolve the placing player for a stall at {zdo.GetPosition()} - left unregistered (retried next sweep).");
                return;
            }

            string listingId;
            try
            {
                // An InvalidOperationException marks the piece as handled. Any other exception
                // reaches SweepPrefab's handler and is retried on the next pass.
                listingId = EconomyService.RegisterNewStall(owner, zdo.GetPosition());
            }
            catch (InvalidOperationException ex)
            {
                // A rejected piece is marked handled so the sweep does not retry it every tick;
                // removing the piece lets the sweep deregister it.
                Log?.LogWarning(
                    $"[Economy] Stall at {zdo.GetPosition()} could not be registered: {ex.Message} Marking it handled so the sweep stops retrying; move or remove the piece and re-place it.");
                Bind(zdo, "stall-rejected", string.Empty, ZdoKeyListingId);
                return;
            }
            // A null or empty id leaves the piece unbound, so it is retried on the next pass.
            if (string.IsNullOrEmpty(listingId))
            {
                return;
            }

            Bind(zdo, "stall", listingId, ZdoKeyListingId);
            // This opens the Economy store directly instead of using EconomyStores.Listings.
            var record = NorvetecCore.OpenStore<MarketListingRecord>("Economy").Load(listingId);
            // The ZDO additionally carries the listing's LocationId.
            if (record != null)
            {
                try
                {
                    zdo.Set(ZdoKeyLocationId, record.LocationId ?? string.Empty);
                }
                catch
                {
                }
            }
            Log?.LogInfo($"[Economy] Stall registered from sweep: listing {listingId} for {owner.Value} at {zdo.GetPosition()}.");
        }

        private static void RegisterTreasury(ZDO zdo, StablePlayerId owner)
        {
            if (AlreadyBound(zdo))
            {
                return;
            }
            if (!owner.IsValid)
            {
                Log?.LogWarning(
                    $"[Economy] Could not resolve the placing player for a Treasury at {zdo.GetPosition()} - left unregistered (retried next sweep).");
                return;
            }

            TreasuryRecord treasury;
            try
            {
                treasury = EconomyService.RegisterNewTreasury(owner, zdo.GetPosition(), string.Empty);
            }
            catch (InvalidOperationException ex)
            {
                // Marked handled so the sweep stops retrying.
                Log?.LogWarning(
                    $"[Economy] Treasury at {zdo.GetPosition()} could not be registered: {ex.Message} Marking it handled so the sweep stops retrying.");
                Bind(zdo, "treasury-rejected", string.Empty, ZdoKeyTreasuryId);
                return;
            }
            if (treasury == null)
            {
                return;
            }

            Bind(zdo, "treasury", treasury.TreasuryId, ZdoKeyTreasuryId);
            Log?.LogInfo($"[Economy] Treasury registered from sweep: {treasury.TreasuryId} for {owner.Value} at {zdo.GetPosition()}.");
        }

        private static void TakeOwnership(ZDO zdo)
        {
            // The server claims ownership of the marker ZDO before writing to it.
            try
            {
                // The session id is this server's, so later writes to the ZDO are made by the
                // owner.
                zdo.SetOwner(ZDOMan.GetSessionID());
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the world's player history, or null when it is unavailable or empty.
        /// </summary>
        private static List<ZNet.CrossNetworkUserInfo> TryGetPlayerHistory()
        {
            try
            {
                var world = ZNet.World;
                // An empty history returns null, which sends resolution straight to the live-peer
                // fallback.
                if (world != null && world.m_playerHistory != null && world.m_playerHistory.Count > 0)
                {
                    return world.m_playerHistory;
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Maps a connected player's numeric player ID (ZDOVars.s_playerID) to
        /// their StablePlayerId from their live ZNetPeer.
        /// </summary>
        private static Dictionary<long, StablePlayerId> BuildOnlinePlayerIdMap()
        {
            var map = new Dictionary<long, StablePlayerId>();
            try
            {
                if (ZNet.instance == null)
                {
                    return map;
                }
                foreach (var peer in ZNet.instance.GetConnectedPeers())
                {
                    // Peers with no character yet are skipped because their player ID cannot be
                    // read.
                    if (peer == null || peer.m_characterID.IsNone())
                    {
                        continue;
                    }
                    try
                    {
                        var id = PeerIdentity.FromPeer(peer);
                        if (!id.IsValid)
                        {
                            continue;
                        }
                        var characterZdo = ZDOMan.instance.GetZDO(peer.m_characterID);
                        if (characterZdo == null)
                        {
                            continue;
                        }
                        long playerId = characterZdo.GetLong(ZDOVars.s_playerID, 0L);
                        if (playerId == 0)
                        {
                            continue;
                        }
                        // If two peers report the same player ID, the later one wins.
                        map[playerId] = id;
                    }
                    catch
                    {
                        // One bad peer entry does not spoil the rest.
                    }
                }
            }
            catch
            {
            }
            return map;
        }

        /// <summary>
        /// Resolves a marker ZDO's placing player to a StablePlayerId via the
        /// player-history index first (survives logout) and the numeric-player-ID
        /// live-peer map as the online-only fallback.
        /// </summary>
        private static StablePlayerId ResolvePlacingPlayer(ZDO zdo, List<ZNet.CrossNetworkUserInfo> history, Dictionary<long, StablePlayerId> onlineByPlayerId)
        {
            try
            {
                if (history != null)
                {
                    // The history lookup comes first because it still works after the placer logs
                    // out; the index must fall within the list.
                    int creatorIndex = zdo.GetInt(ZDOVars.s_creatorIndex, -1);
                    if (creatorIndex >= 0 && creatorIndex < history.Count)
                    {
                        var id = StablePlayerId.FromPlatformUserId(history[creatorIndex].m_id);
                        if (id.IsValid)
                        {
                            return id;
                        }
                    }
                }
                long creatorNumericId = zdo.GetLong(ZDOVars.s_creator, 0L);
                // Zero means no creator was recorded, so the result is an invalid id and the piece
                // is retried on a later pass.
                if (creatorNumericId == 0)
                {
                    return default;
                }
                if (onlineByPlayerId != null && onlineByPlayerId.TryGetValue(creatorNumericId, out var online))
                {
                    return online;
                }
            }
            catch
            {
            }
            return default;
        }
    }
}
