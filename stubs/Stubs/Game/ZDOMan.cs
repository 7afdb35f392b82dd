// Stand-in for the game's ZDO traffic figures: the peers ZDOs are sent to, the round-robin position of the next
// send round among them, and the ZDOs sent and received over the last full second.
using System.Collections.Generic;
using UnityEngine;

public partial class ZDOMan
{
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private int m_nextSendPeer;
    private int m_zdosSent;
    private int m_zdosRecv;
    private int m_zdosSentLastSec;
    private int m_zdosRecvLastSec;
    private float m_statTimer;

    private void UpdateStats()
    {
        m_statTimer += Time.unscaledDeltaTime;
        if (m_statTimer < 1f) return;
        m_statTimer = 0f;
        m_zdosSentLastSec = m_zdosSent;
        m_zdosRecvLastSec = m_zdosRecv;
        m_zdosSent = 0;
        m_zdosRecv = 0;
    }
}
