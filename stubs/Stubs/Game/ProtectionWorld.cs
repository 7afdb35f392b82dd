// Stand-in for the game's crafting station (every live station is listed in m_allStations and covers pieces
// within its build range) and for the creator index a placed piece gets on the server: the position of its
// creator's platform id in the world's player history.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class CraftingStation : MonoBehaviour
{
    private static List<CraftingStation> m_allStations = new List<CraftingStation>();
    public float m_rangeBuild = 20f;

    /// <summary>A live station lists itself as it wakes; a prefab (built while views make no ZDO) does not.</summary>
    private void Awake() { if (!ZNetView.m_forceDisableInit) m_allStations.Add(this); }
    private void OnDestroy() { m_allStations.Remove(this); }

    public float GetStationBuildRange() { return m_rangeBuild; }
}

public partial class Piece
{
    /// <summary>On the server: records which player-history entry placed this piece (its ZDO's creating peer).</summary>
    private void SetCreatorIndex()
    {
        var zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo == null || ZNet.instance == null || !ZNet.instance.IsServer() || zdo.GetLong(ZDOVars.s_creator) == 0L) return;
        var peer = ZNet.instance.GetPeer(zdo.m_uid.UserID);
        if (peer == null) return;
        int index = ZNet.m_world.m_playerHistory.FindIndex(h => h.m_id.ToString() == peer.m_socket.GetHostName());
        if (index >= 0) zdo.Set(ZDOVars.s_creatorIndex, index);
    }
}
