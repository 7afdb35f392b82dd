using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using Norvetec.Core;
using Norvetec.Core.Identity;
using Norvetec.Core.Locations;

namespace Norvetec.Protection.Census
{
    /// <summary>One piece's protection-relevant attributes, captured at sweep time.</summary>
    public class PieceObservation
    {
        public string ZdoKey;
        public string PrefabName;
        public string OwnerStablePlayerId;
        public uint   Revision;
        public float  PosX, PosY, PosZ;
        public bool   WorkbenchCovered;
        public bool   Exempt;
    }

    /// <summary>
    /// Worldwide piece census. Walks every Piece prefab in ZNetScene's prefab list and
    /// enumerates its instances via <c>ZDOMan.GetAllZDOsWithPrefabIterative</c>.
    /// </summary>
    public static class PieceCensus
    {
        private static ManualLogSource Log { get { return ProtectionPlugin.Log; } }

        /// <summary>
        /// This field is resolved by reflection once per process. If the lookup fails, workbench
        /// coverage stays off until restart.
        /// </summary>
        private static System.Reflection.FieldInfo _miAllStations;
        private static bool _allStationsResolveAttempted;

        /// <summary>
        /// The list is cached after the first attempt, even a failed one. If ZNetScene was not
        /// ready at that point, every later sweep is skipped until restart.
        /// </summary>
        private static List<string> _piecePrefabNames;
        private static bool _piecePrefabNamesResolveAttempted;

        /// <summary>
        /// Sweep every Piece prefab in ZNetScene's prefab list and walk every
        /// instance via <c>ZDOMan.GetAllZDOsWithPrefabIterative</c>.
        /// </summary>
        public static List<PieceObservation> CollectAll()
        {
            return CollectWorldwide(center: null, radius: null);
        }

        /// <summary>
        /// Same walk, filtered to ZDOs whose position lies within <paramref name="radius"/>
        /// of <paramref name="center"/>.
        /// </summary>
        public static List<PieceObservation> CollectAround(Vector3 center, float radius)
        {
            return CollectWorldwide(center, radius);
        }

        /// <summary>
        /// Observe a single piece by its ZDO id. Returns false when the ZDO or its prefab
        /// cannot be resolved.
        /// </summary>
        public static bool TryObserveSingle(ZDOID uid, out PieceObservation observation)
        {
            observation = null;
            try
            {
                if (ZDOMan.instance == null) return false;
                ZDO zdo = ZDOMan.instance.GetZDO(uid);
                if (zdo == null) return false;

                string prefabName = null;
                try
                {
                    GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
                    prefabName = prefab != null ? prefab.name : null;
                }
                catch (Exception) { }
                if (string.IsNullOrEmpty(prefabName)) return false;

                // Player history, online peers and stations are rebuilt on each call, so a loop of
                // single observations pays this cost every time.
                List<ZNet.CrossNetworkUserInfo> history;
                bool historyUsable;
                TryGetPlayerHistory(out history, out historyUsable);
                Dictionary<long, string> onlineByCharId = BuildOnlineCharacterMap();
                List<CraftingStation> stations = ResolveAllStations();

                observation = BuildObservation(zdo, prefabName, history, historyUsable, onlineByCharId, stations);
                return observation != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static List<PieceObservation> CollectWorldwide(Vector3? center, float? radius)
        {
            var observations = new List<PieceObservation>();
            if (ZDOMan.instance == null)
            {
                if (Log != null) Log.LogWarning("[Protection] ZDOMan.instance is null - census sweep skipped.");
                return observations;
            }

            List<string> pieceNames = ResolvePiecePrefabNames();
            if (pieceNames == null || pieceNames.Count == 0)
            {
                if (Log != null) Log.LogWarning("[Protection] No piece prefabs resolved from ZNetScene - census sweep skipped.");
                return observations;
            }

            // These are snapshotted once per sweep. A player who connects mid-sweep is not
            // resolvable through the online-peer path until the next sweep.
            List<ZNet.CrossNetworkUserInfo> history;
            bool historyUsable;
            TryGetPlayerHistory(out history, out historyUsable);
            Dictionary<long, string> onlineByCharId = BuildOnlineCharacterMap();
            List<CraftingStation> stations = ResolveAllStations();

            var sw = System.Diagnostics.Stopwatch.StartNew();
            int totalZDOsSeen = 0;
            // The squared radius avoids a square root per piece. A radius of 10 gives 100,
            // compared against dx² + dz².
            float radiusSq = radius.HasValue ? radius.Value * radius.Value : 0f;
            var scratch = new List<ZDO>();

            foreach (string prefabName in pieceNames)
            {
                // scratch is reused across prefab types. It is cleared before each type so that
                // pieces are never attributed to the wrong prefabName.
                scratch.Clear();
                int state = 0;
                bool done;
                int guard = 0;
                do
                {
                    try
                    {
                        // The iterative call appends into scratch and advances state. It returns
                        // true once the whole prefab has been walked.
                        done = ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefabName, scratch, ref state);
                    }
                    catch (Exception ex)
                    {
                        if (Log != null) Log.LogWarning($"[Protection] GetAllZDOsWithPrefabIterative('{prefabName}') failed: {ex.Message}");
                        // If an exception occurs partway through, the ZDOs already appended to
                        // scratch are still observed.
                        break;
                    }
                    guard++;
                } while (!done && guard < 10000);

                foreach (ZDO zdo in scratch)
                {
                    if (zdo == null) continue;
                    totalZDOsSeen++;
                    PieceObservation observation = BuildObservation(zdo, prefabName, history, historyUsable, onlineByCharId, stations);
                    if (observation == null) continue;

                    // This is a horizontal (XZ) distance only, so height is ignored. Filtering
                    // happens after BuildObservation, so out-of-range pieces still cost a full
                    // observation.
                    if (center.HasValue)
                    {
                        float dx = observation.PosX - center.Value.x;
                        float dz = observation.PosZ - center.Value.z;
                        if ((dx * dx + dz * dz) > radiusSq) continue;
                    }
                    observations.Add(observation);
                }
            }
            sw.Stop();
            if (Log != null)
                Log.LogInfo($"[Protection] World scan: {pieceNames.Count} piece prefab types, {totalZDOsSeen} matching ZDOs, {observations.Count} observations{(center.HasValue ? " within radius" : " (full world)")} ({sw.ElapsedMilliseconds} ms).");
            return observations;
        }

        /// <summary>
        /// Build the sweep list from ZNetScene's prefabs, keeping those with a Piece
        /// component. Resolved once and cached. Returns null if the prefab list is unreadable;
        /// a scene that is not ready yet is asked again on the next sweep.
        /// </summary>
        private static List<string> ResolvePiecePrefabNames()
        {
            if (_piecePrefabNamesResolveAttempted) return _piecePrefabNames;
            _piecePrefabNamesResolveAttempted = true;

            try
            {
                // The scene is not ready yet: the attempt is not counted, so the next sweep resolves.
                if (ZNetScene.instance == null || ZNetScene.instance.m_prefabs == null) { _piecePrefabNamesResolveAttempted = false; return null; }

                var names = new List<string>();
                foreach (GameObject go in ZNetScene.instance.m_prefabs)
                {
                    if (go == null) continue;
                    Piece piece;
                    try { piece = go.GetComponent<Piece>(); }
                    catch (Exception) { continue; }
                    if (piece == null) continue;
                    names.Add(go.name);
                }
                _piecePrefabNames = names;
                if (Log != null) Log.LogInfo($"[Protection] Resolved {names.Count} piece prefab types from ZNetScene.");
            }
            catch (Exception ex)
            {
                if (Log != null) Log.LogWarning($"[Protection] Resolving piece prefabs failed: {ex.Message}");
                _piecePrefabNames = null;
            }
            return _piecePrefabNames;
        }

        private static PieceObservation BuildObservation(
            ZDO zdo, string prefabName, List<ZNet.CrossNetworkUserInfo> history,
            bool historyUsable, Dictionary<long, string> onlineByCharId, List<CraftingStation> stations)
        {
            Vector3 pos;
            try { pos = zdo.GetPosition(); }
            catch (Exception) { return null; }

            var observation = new PieceObservation
            {
                PrefabName = prefabName,
                PosX = pos.x, PosY = pos.y, PosZ = pos.z
            };

            try
            {
                var uid = zdo.m_uid;
                // The key has the form "UserID:ID". If building it fails, ZdoKey stays null and
                // the piece is skipped by both ledgers and the aggregator's diff.
                observation.ZdoKey = uid.UserID.ToString() + ":" + uid.ID.ToString();
            }
            catch (Exception) { }

            // On failure the Revision stays 0, which may later read as touched against a stored
            // non-zero value.
            try { observation.Revision = zdo.DataRevision; } catch (Exception) { }

            observation.OwnerStablePlayerId = ResolveOwnerFromZdo(zdo, history, historyUsable, onlineByCharId);
            // If stations are unavailable, every piece reads as not covered.
            observation.WorkbenchCovered = stations != null && IsCovered(pos, stations);

            // Claim check: a piece inside a registered claim is claim-governed and exempt,
            // except group and rental claims with recorded activity, which get a synthetic
            // owner key so they still feed the decay path.
            IRegisteredLocation claimHit = ResolveClaim(pos);
            // A claim counts only when it records group activity. A group or rental claim with no
            // activity stays exempt, like any other claim.
            if (claimHit != null && claimHit.Type == LocationType.GuildHall && claimHit.GroupLastActivityUtc != null)
            {
                observation.OwnerStablePlayerId = GroupOwnerKey.For(claimHit.OwnerGuildId);
                observation.Exempt = false;
            }
            else if (claimHit != null && claimHit.Type == LocationType.RentalProperty && claimHit.GroupLastActivityUtc != null)
            {
                observation.OwnerStablePlayerId = RentalOwnerKey.For(claimHit.LocationId);
                observation.Exempt = false;
            }
            else
            {
                // A piece outside any claim is not exempt and keeps its resolved owner, which may
                // be null.
                observation.Exempt = claimHit != null;
            }

            return observation;
        }

        /// <summary>
        /// Resolve a piece's owner. The player-history path is tried first when usable:
        /// ZDOVars.s_creatorIndex indexes into the world's persisted player history.
        /// Otherwise ZDOVars.s_creator is matched against the character ids of online peers.
        /// </summary>
        private static string ResolveOwnerFromZdo(
            ZDO zdo, List<ZNet.CrossNetworkUserInfo> history, bool historyUsable,
            Dictionary<long, string> onlineByCharId)
        {
            try
            {
                if (historyUsable && history != null)
                {
                    // If the index is missing, out of range or does not give a valid id, this
                    // falls through to the online-peer match instead of failing.
                    int idx = zdo.GetInt(ZDOVars.s_creatorIndex, -1);
                    if (idx >= 0 && idx < history.Count)
                    {
                        var sid = StablePlayerId.FromPlatformUserId(history[idx].m_id);
                        if (sid.IsValid) return sid.Value;
                    }
                }
                long creatorLong = zdo.GetLong(ZDOVars.s_creator, 0L);
                // A zero creator means the creator is unknown. Such pieces stay unattributed.
                if (creatorLong == 0) return null;
                string resolved;
                return (onlineByCharId != null && onlineByCharId.TryGetValue(creatorLong, out resolved))
                    ? resolved
                    : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Snapshot the world's persisted player history, if usable. Returns usable=false
        /// when World is null, the field is null, or the list is empty - any of those
        /// would mean the index path can't help, so the caller falls through to the
        /// online-peer attribution path.
        /// </summary>
        private static void TryGetPlayerHistory(out List<ZNet.CrossNetworkUserInfo> history, out bool usable)
        {
            history = null;
            usable = false;
            try
            {
                World world = ZNet.World;
                // An empty history is treated the same as a missing one, because no creator index
                // can be resolved against it.
                if (world != null && world.m_playerHistory != null && world.m_playerHistory.Count > 0)
                {
                    // This is the game's own list, not a copy, so it is read without modification.
                    history = world.m_playerHistory;
                    usable = true;
                }
            }
            catch (Exception ex)
            {
                if (Log != null) Log.LogWarning($"[Protection] Player-history read failed, online-peer attribution only: {ex.Message}");
            }
        }

        private static Dictionary<long, string> BuildOnlineCharacterMap()
        {
            var map = new Dictionary<long, string>();
            try
            {
                if (ZNet.instance == null) return map;
                List<ZNetPeer> peers = ZNet.instance.GetConnectedPeers();
                if (peers == null) return map;

                foreach (var peer in peers)
                {
                    if (peer == null) continue;
                    try
                    {
                        // Keyed by the character's userID, which is what a piece's creator value
                        // holds, not by the peer's platform id.
                        if (peer.m_characterID.IsNone()) continue;
                        long charUserId = peer.m_characterID.UserID;

                        StablePlayerId sid = PeerIdentity.FromPeer(peer);
                        if (!sid.IsValid) continue;

                        // If two peers share a character userID, the later one overwrites the
                        // earlier.
                        map[charUserId] = sid.Value;
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }
            return map;
        }

        private static List<CraftingStation> ResolveAllStations()
        {
            try
            {
                if (!_allStationsResolveAttempted)
                {
                    _allStationsResolveAttempted = true;
                    // The reflection lookup is non-public and static, so a field rename in the
                    // game leaves it null.
                    _miAllStations = typeof(CraftingStation).GetField("m_allStations",
                        System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
                    if (_miAllStations == null && Log != null)
                        Log.LogWarning("[Protection] CraftingStation.m_allStations not found - workbench coverage unavailable this session (R-008?). Census still runs; every piece reads as unworked.");
                }
                if (_miAllStations == null) return null;
                // The live list is returned. Stations that are destroyed mid-sweep appear as nulls
                // and are skipped in IsCovered.
                return _miAllStations.GetValue(null) as List<CraftingStation>;
            }
            catch (Exception ex)
            {
                if (Log != null) Log.LogWarning($"[Protection] Station list read failed: {ex.Message}");
                return null;
            }
        }

        private static bool IsCovered(Vector3 pos, List<CraftingStation> stations)
        {
            foreach (CraftingStation station in stations)
            {
                if (station == null) continue;
                try
                {
                    float buildRange = station.GetStationBuildRange();
                    // This is a full 3D distance, unlike the XZ-only radius filter used in the
                    // sweep.
                    if (Vector3.Distance(station.transform.position, pos) <= buildRange) return true;
                }
                catch (Exception) { }
            }
            return false;
        }

        /// <summary>
        /// First registered claim containing the position, or null when Core is not
        /// yet up, the position is unclaimed, or resolution fails.
        /// </summary>
        private static IRegisteredLocation ResolveClaim(Vector3 pos)
        {
            try
            {
                if (!NorvetecCore.IsReady || NorvetecCore.Locations == null) return null;
                // When claims overlap, only the first one returned is used, so the claim type can
                // depend on the order of the results.
                return System.Linq.Enumerable.FirstOrDefault(NorvetecCore.Locations.GetAt(pos));
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
