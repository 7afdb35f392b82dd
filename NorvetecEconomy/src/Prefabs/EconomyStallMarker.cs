using BepInEx.Logging;
using Norvetec.Core;
using Norvetec.Core.Identity;
using Norvetec.Economy.Data;
using UnityEngine;

namespace Norvetec.Economy.Prefabs
{
    /// <summary>
    /// Drives a mod-owned market stall marker. On the server authority a newly
    /// placed marker registers a stall for the player who placed it and stamps the
    /// listing and location ids on its ZDO. Removing the piece (its ZDO gone) outside of
    /// application shutdown removes the stall by its location id.
    /// </summary>
    public class EconomyStallMarker : MonoBehaviour
    {
        private const string ZdoKeyListingId = "NorvetecEconomy_ListingId";
        private const string ZdoKeyLocationId = "NorvetecEconomy_LocationId";

        private static ManualLogSource Log => EconomyPlugin.Log;

        /// <summary>
        /// Static, so one quit notice from any marker suppresses teardown for all markers.
        /// </summary>
        private static bool _shuttingDown;

        private ZNetView _nview;
        private string _cachedLocationId;
        private ZDOID _zdoId;

        public void Init()
        {
        }

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
        }

        private void Start()
        {
            TryRegisterIfNeeded();
        }

        private void OnApplicationQuit()
        {
            _shuttingDown = true;
        }

        private void OnDestroy()
        {
            // Quit teardown destroys every marker; that must not remove stalls.
            if (_shuttingDown) return;
            // Only the server removes stalls; clients destroying their copy of the marker when it
            // leaves range must not affect the stall record.
            if (!EconomyService.IsServerAuthority()) return;
            // Markers that were never registered or stamped have no location id and remove
            // nothing.
            if (string.IsNullOrEmpty(_cachedLocationId)) return;
            // An area unload destroys this instance while the piece's ZDO stays; only a removed
            // piece has lost its ZDO.
            if (ZDOMan.instance != null && ZDOMan.instance.GetZDO(_zdoId) != null) return;
            try
            {
                EconomyService.RemoveStallByLocationId(_cachedLocationId);
            }
            catch (System.Exception e)
            {
                Log?.LogWarning("[Economy] Stall teardown failed for location " + _cachedLocationId + ": " + e.Message);
            }
        }

        private void TryRegisterIfNeeded()
        {
            if (!EconomyService.IsServerAuthority()) return;
            if (_nview == null || !_nview.IsValid()) return;
            ZDO zdo = _nview.GetZDO();
            if (zdo == null) return;
            _zdoId = zdo.m_uid;
            // An already-stamped ZDO belongs to an existing stall; only remember
            // its location id for teardown.
            if (!string.IsNullOrEmpty(zdo.GetString(ZdoKeyListingId, string.Empty)))
            {
                _cachedLocationId = zdo.GetString(ZdoKeyLocationId, string.Empty);
                return;
            }
            StablePlayerId owner = ResolvePlacingPlayer(zdo);
            if (!owner.IsValid)
            {
                Log?.LogWarning("[Economy] Could not resolve the placing player's identity for a new stall at " +
                    transform.position.ToString() + " - left unregistered.");
                return;
            }
            string listingId = EconomyService.RegisterNewStall(owner, transform.position);
            // With no listing id the ZDO stays unstamped, so the next Start on this marker retries
            // registration.
            if (string.IsNullOrEmpty(listingId)) return;
            zdo.Set(ZdoKeyListingId, listingId);
            MarketListingRecord record =
                NorvetecCore.OpenStore<MarketListingRecord>("Economy").Load(listingId);
            if (record != null)
            {
                // Null location id is stored as empty text, which also leaves teardown disabled
                // for this marker.
                zdo.Set(ZdoKeyLocationId, record.LocationId ?? string.Empty);
                _cachedLocationId = record.LocationId;
            }
        }

        private static StablePlayerId ResolvePlacingPlayer(ZDO zdo)
        {
            try
            {
                // The creator is the placing player's profile id (the peer's player id); zero
                // means no creator was recorded, and such markers stay unregistered.
                long creatorPlayerId = zdo.GetLong(ZDOVars.s_creator, 0L);
                if (creatorPlayerId == 0) return default;
                // The creator must still be connected to be resolved; if they left before Start
                // ran, the stall is not registered.
                foreach (ZNetPeer peer in ZNet.instance.GetConnectedPeers())
                {
                    if (peer == null) continue;
                    if (peer.m_characterID.IsNone()) continue;
                    if (peer.m_playerID != creatorPlayerId) continue;
                    return PeerIdentity.FromPeer(peer);
                }
            }
            catch (System.Exception)
            {
            }
            return default;
        }
    }
}
