using System;
using BepInEx.Logging;
using Norvetec.Core.Identity;
using Norvetec.Economy.Data;

namespace Norvetec.Economy.Prefabs
{
    /// <summary>
    /// Behaviour on the <c>NorvetecTreasury</c> prefab. Server-side,
    /// <c>Start</c> registers a <see cref="TreasuryRecord"/> for the placing
    /// player (via <see cref="EconomyService.RegisterNewTreasury"/>) and stamps
    /// its id onto the ZDO; <c>OnDestroy</c> removes it again once the piece's ZDO is gone. Client-side,
    /// interacting opens the treasury panel.
    /// </summary>
    public class TreasuryMarker : UnityEngine.MonoBehaviour, Hoverable, Interactable
    {
        // Shared ZDO key name with MarkerSweep, which guards against
        // double-registration through the same key.
        private const string ZdoKeyTreasuryId = "NorvetecEconomy_TreasuryId";

        // Set by OnApplicationQuit so the teardown on quit does not delete
        // treasury records that must survive the restart.
        private static bool _shuttingDown;

        private ZNetView _nview;
        private string _cachedTreasuryId;
        private string _cachedDisplayName = "Treasury";
        private ZDOID _zdoId;

        private static ManualLogSource Log => EconomyPlugin.Log;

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

        /// <summary>
        /// OnDestroy also runs when the area unloads, so removal is limited to server authority, to
        /// ids that this instance cached, and to a piece whose ZDO is gone.
        /// </summary>
        private void OnDestroy()
        {
            if (_shuttingDown)
            {
                return;
            }
            if (!EconomyService.IsServerAuthority())
            {
                return;
            }
            // A Treasury destroyed before it ever registered has nothing to undo.
            if (string.IsNullOrEmpty(_cachedTreasuryId))
            {
                return;
            }
            // An area unload destroys this instance while the piece's ZDO stays.
            if (ZDOMan.instance != null && ZDOMan.instance.GetZDO(_zdoId) != null)
            {
                return;
            }

            try
            {
                EconomyService.RemoveTreasury(_cachedTreasuryId);
            }
            catch (Exception ex)
            {
                // Logged but not rethrown.
                Log?.LogWarning($"[Economy] Treasury teardown failed for {_cachedTreasuryId}: {ex.Message}");
            }
        }

        /// <summary>
        /// Server-authority registration: reuses an id already stamped on the
        /// ZDO, otherwise registers a new treasury for the placing player.
        /// </summary>
        private void TryRegisterIfNeeded()
        {
            if (!EconomyService.IsServerAuthority())
            {
                return;
            }
            if (_nview == null || !_nview.IsValid())
            {
                return;
            }
            var zdo = _nview.GetZDO();
            if (zdo == null)
            {
                return;
            }
            _zdoId = zdo.m_uid;

            // Idempotent guard: an id already on the ZDO is reused.
            var stampedId = zdo.GetString(ZdoKeyTreasuryId, string.Empty);
            // A stamped id is reused without checking that the record exists; DisplayName stays
            // "Treasury" if the record is missing.
            if (!string.IsNullOrEmpty(stampedId))
            {
                _cachedTreasuryId = stampedId;
                var existing = EconomyStores.Treasuries.Load(stampedId);
                if (existing != null)
                {
                    _cachedDisplayName = existing.DisplayName;
                }
                return;
            }

            // Unlike MarkerSweep, this resolves only online peers, so a placer who has logged out
            // leaves the piece to the sweep.
            var owner = ResolvePlacingPlayer(zdo);
            if (!owner.IsValid)
            {
                Log?.LogWarning($"[Economy] Could not resolve the placing player's identity for a new Treasury at {transform.position} - left unregistered.");
                return;
            }
            // A rejected registration comes back null.
            var treasury = EconomyService.RegisterNewTreasury(
                owner,
                transform.position,
                string.Empty);
            if (treasury == null)
            {
                return;
            }

            // The ZDO is stamped but no binding record is written, so the sweep sees it as bound
            // only through this key and cannot reap it.
            zdo.Set(ZdoKeyTreasuryId, treasury.TreasuryId);
            _cachedTreasuryId = treasury.TreasuryId;
            _cachedDisplayName = treasury.DisplayName;
        }

        private static StablePlayerId ResolvePlacingPlayer(ZDO zdo)
        {
            try
            {
                // ZDOVars.s_creator stores the creator's numeric player ID
                // (`player.GetPlayerID()`), NOT a ZDOID.UserID, so it is matched
                // against each peer character's ZDOVars.s_playerID.
                long creatorPlayerId = zdo.GetLong(ZDOVars.s_creator, 0L);
                if (creatorPlayerId == 0)
                {
                    return default(StablePlayerId);
                }
                foreach (ZNetPeer peer in ZNet.instance.GetConnectedPeers())
                {
                    if (peer == null || peer.m_characterID.IsNone())
                    {
                        continue;
                    }
                    var characterZdo = ZDOMan.instance.GetZDO(peer.m_characterID);
                    if (characterZdo != null && characterZdo.GetLong(ZDOVars.s_playerID, 0L) == creatorPlayerId)
                    {
                        return PeerIdentity.FromPeer(peer);
                    }
                }
            }
            catch
            {
                // World-instance access can transiently throw during bootstrap timing
            }
            return default(StablePlayerId);
        }

        private string ResolveTreasuryId()
        {
            // The cache is filled from the ZDO on first use, so clients also pick up the id the
            // server stamped.
            if (!string.IsNullOrEmpty(_cachedTreasuryId))
            {
                return _cachedTreasuryId;
            }
            try
            {
                if (_nview == null || !_nview.IsValid())
                {
                    return null;
                }
                var zdo = _nview.GetZDO();
                if (zdo == null)
                {
                    return null;
                }
                string fallback = zdo.GetString(ZdoKeyTreasuryId, string.Empty);
                if (string.IsNullOrEmpty(fallback))
                {
                    return null;
                }
                _cachedTreasuryId = fallback;
                return _cachedTreasuryId;
            }
            catch
            {
                return null;
            }
        }

        public string GetHoverName()
        {
            return _cachedDisplayName;
        }

        public string GetHoverText()
        {
            string treasuryId = ResolveTreasuryId();
            return !string.IsNullOrEmpty(treasuryId)
                ? _cachedDisplayName + "\n[Interact] Open"
                : _cachedDisplayName + "\nRegistering...";
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        /// <summary>
        /// Client-side only: opens the treasury panel and requests the balance.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold)
            {
                return false;
            }
            // Interaction is refused on a dedicated server because the panel is client UI.
            if (ZNet.instance != null && ZNet.instance.IsDedicated())
            {
                return false;
            }
            string treasuryId = ResolveTreasuryId();
            // Interaction is refused until an id exists, which matches the "Registering..." hover
            // text.
            if (string.IsNullOrEmpty(treasuryId))
            {
                return false;
            }
            // Open the loading panel immediately with the cached display name;
            // the balance arrives asynchronously.
            Norvetec.Economy.UI.TreasuryPanel.OpenLoading(treasuryId, _cachedDisplayName);
            EconomyService.RequestTreasuryBalance(treasuryId);
            return true;
        }

        /// <summary>
        /// No-op - items cannot be used on this piece.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }
    }
}
