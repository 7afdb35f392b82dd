// Stand-in for the game's network layer: ZNet as a dedicated server listening on 127.0.0.1:<port> or a client
// joined to it over TCP, its peers (ZNetPeer, ZRpc, ZSocket) and the server's player list. Frames on the wire are
// a 4-byte length and a ZPackage holding the RPC name and its argument package. Everything received is handled
// on the main thread (Update), as the game does.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;

/// <summary>One TCP connection. GetHostName is the remote player's platform id (e.g. Steam_7656...).</summary>
public partial class ZSocket
{
    private readonly TcpClient m_client;
    private readonly Stream m_stream;
    private readonly object m_sendLock = new object();
    internal string m_hostName = string.Empty;
    internal readonly ConcurrentQueue<ZPackage> m_inbox = new ConcurrentQueue<ZPackage>();
    public volatile bool m_closed;
    public long m_sentBytes;
    public long m_recvBytes;

    public ZSocket(TcpClient client)
    {
        m_client = client;
        m_client.NoDelay = true;
        m_stream = client.GetStream();
        new Thread(ReadLoop) { IsBackground = true, Name = "ZSocket" }.Start();
    }

    public virtual string GetHostName() { return m_hostName; }
    /// <summary>
    /// Always 0 in this stub, because Send writes each frame straight to the stream under the lock;
    /// the game's sockets report how many bytes are still queued to go out.
    /// </summary>
    public int GetSendQueueSize() { return 0; }

    public void Send(ZPackage pkg)
    {
        if (m_closed) return;
        var data = pkg.GetArray();
        try
        {
            lock (m_sendLock)
            {
                m_stream.Write(BitConverter.GetBytes(data.Length), 0, 4);
                m_stream.Write(data, 0, data.Length);
                m_sentBytes += data.Length + 4;
            }
        }
        catch (Exception) { Close(); }
    }

    public void Close()
    {
        m_closed = true;
        try { m_client.Close(); } catch (Exception) { }
    }

    private void ReadLoop()
    {
        var header = new byte[4];
        try
        {
            while (!m_closed)
            {
                if (!ReadExactly(header)) break;
                var body = new byte[BitConverter.ToInt32(header, 0)];
                if (!ReadExactly(body)) break;
                m_recvBytes += body.Length + 4;
                m_inbox.Enqueue(new ZPackage(body));
            }
        }
        catch (Exception) { }
        m_closed = true;
    }

    private bool ReadExactly(byte[] buffer)
    {
        int read = 0;
        while (read < buffer.Length)
        {
            int n = m_stream.Read(buffer, read, buffer.Length - read);
            if (n <= 0) return false;
            read += n;
        }
        return true;
    }
}

/// <summary>The platform socket type the identity code tests for; this host's sockets carry full platform ids.</summary>
public partial class ZSteamSocket : ZSocket
{
    public ZSteamSocket(TcpClient client) : base(client) { }
}

/// <summary>Named RPCs over one peer connection.</summary>
public partial class ZRpc
{
    private readonly ZSocket m_socket;
    private readonly Dictionary<string, Action<ZRpc, ZPackage>> m_functions = new Dictionary<string, Action<ZRpc, ZPackage>>();

    public ZRpc(ZSocket socket) { m_socket = socket; }

    /// <summary>The handler reads the call's arguments from the package, in order (a ZPackage argument with ReadPackage).</summary>
    public void Register(string name, Action<ZRpc, ZPackage> f) { m_functions[name] = f; }

    public void Invoke(string method, params object[] parameters)
    {
        var args = new ZPackage();
        Serialize(parameters, ref args);
        var frame = new ZPackage();
        frame.Write(method);
        frame.Write(args);
        m_socket.Send(frame);
    }

    /// <summary>Handles every frame received since the last call.</summary>
    public void Update()
    {
        while (m_socket.m_inbox.TryDequeue(out var frame))
        {
            string method = frame.ReadString();
            var args = frame.ReadPackage();
            if (m_functions.TryGetValue(method, out var f))
            {
                try { f(this, args); }
                catch (Exception ex) { Console.WriteLine("[Error  :ZNet] RPC " + method + ": " + ex); }
            }
        }
    }
}

public partial class ZNetPeer
{
    public ZRpc m_rpc;
    public ZSocket m_socket;
    public long m_uid;
    public bool m_server;
    public string m_playerName = string.Empty;
    public ZDOID m_characterID = ZDOID.None;
    public Vector3 m_refPos;
    public bool m_publicRefPos;
    /// <summary>The player's profile id (what a piece records as its creator).</summary>
    public long m_playerID => Player.ProfileIdFor(m_socket.GetHostName());

    public ZNetPeer(ZSocket socket, bool server)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
        m_server = server;
    }

    public bool IsReady() { return m_uid != 0 && !m_socket.m_closed; }
}

/// <summary>The loaded world (its persisted player history).</summary>
public partial class World
{
    public string m_name = "world";
    public List<ZNet.CrossNetworkUserInfo> m_playerHistory = new List<ZNet.CrossNetworkUserInfo>();
}

public partial class ZNet : MonoBehaviour
{
    public static ZNet instance;

    /// <summary>A persisted player of the world: platform id and name.</summary>
    public partial struct CrossNetworkUserInfo
    {
        public Splatform.PlatformUserID m_id;
        public string m_displayName;
    }

    public partial struct PlayerInfo
    {
        public string m_name;
        public string m_host;
        public ZDOID m_characterID;
        public CrossNetworkUserInfo m_userInfo;
        public bool m_publicPosition;
        public Vector3 m_position;
    }

    public static World m_world = new World();
    public static World World => m_world;

    private bool m_isServer;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private List<PlayerInfo> m_players = new List<PlayerInfo>();
    private readonly List<string> m_adminList = new List<string>();
    private TcpListener m_listener;
    private readonly ConcurrentQueue<TcpClient> m_pendingAccepts = new ConcurrentQueue<TcpClient>();
    private float m_playerListTimer;

    // The local player's identity on a client: platform id and name (set by the host from its options).
    public static string s_localHostName = string.Empty;
    public static string s_localPlayerName = string.Empty;

    /// <summary>Raised on the main thread when a peer finished joining (server) or the server accepted us (client).</summary>
    public static event Action<ZNetPeer> PeerConnected;
    public static event Action<ZNetPeer> PeerDisconnected;

    public bool IsServer() { return m_isServer; }
    /// <summary>
    /// Same as IsServer in this stub, so every server counts as dedicated; in the game a server
    /// hosted by a playing client is a server but not dedicated.
    /// </summary>
    public bool IsDedicated() { return m_isServer; }
    public List<ZNetPeer> GetPeers() { return m_peers.ToList(); }
    public List<ZNetPeer> GetConnectedPeers() { return m_peers.Where(p => p.IsReady()).ToList(); }
    public ZNetPeer GetPeer(long uid) { return m_peers.FirstOrDefault(p => p.m_uid == uid); }
    public List<PlayerInfo> GetPlayerList() { return m_players; }
    public List<string> GetAdminList() { return m_adminList.ToList(); }
    public bool IsAdmin(string hostName) { return m_adminList.Contains(hostName); }

    /// <summary>Starts the dedicated server on 127.0.0.1:port. adminList holds platform ids (adminlist.txt).</summary>
    public void StartServer(int port, IEnumerable<string> adminList)
    {
        m_isServer = true;
        m_adminList.AddRange(adminList);
        m_listener = new TcpListener(IPAddress.Loopback, port);
        m_listener.Start();
        new Thread(() =>
        {
            try { while (true) m_pendingAccepts.Enqueue(m_listener.AcceptTcpClient()); }
            catch (Exception) { }
        }) { IsBackground = true }.Start();
        ZRoutedRpc.instance = new ZRoutedRpc(true);
        Console.WriteLine("[Info   :ZNet] Dedicated server listening on 127.0.0.1:" + port);
    }

    /// <summary>Joins the server at 127.0.0.1:port as the local player.</summary>
    public void Connect(int port)
    {
        var client = new TcpClient();
        client.Connect(IPAddress.Loopback, port);
        var peer = new ZNetPeer(new ZSteamSocket(client), true);
        RegisterPeerRpcs(peer);
        m_peers.Add(peer);
        peer.m_rpc.Invoke("PeerInfo", s_localHostName, s_localPlayerName);
        Console.WriteLine("[Info   :ZNet] Connecting to 127.0.0.1:" + port + " as " + s_localPlayerName + " (" + s_localHostName + ")");
    }

    private void RegisterPeerRpcs(ZNetPeer peer)
    {
        if (m_isServer)
        {
            peer.m_rpc.Register("PeerInfo", (rpc, pkg) => RPC_ServerPeerInfo(peer, pkg));
            peer.m_rpc.Register("RefPos", (rpc, pkg) => { peer.m_refPos = pkg.ReadVector3(); peer.m_publicRefPos = pkg.ReadBool(); });
        }
        else
        {
            peer.m_rpc.Register("PeerInfo", (rpc, pkg) => RPC_ClientPeerInfo(peer, pkg));
            peer.m_rpc.Register("Error", (rpc, pkg) => Console.WriteLine("[Warning:ZNet] Disconnected by the server: " + pkg.ReadString()));
            peer.m_rpc.Register("PlayerList", (rpc, pkg) => RPC_PlayerList(rpc, pkg.ReadPackage()));
        }
        peer.m_rpc.Register("RoutedRPC", (rpc, pkg) => ZRoutedRpc.instance?.HandleRoutedRPC(peer, pkg.ReadPackage()));
    }

    private void RPC_ServerPeerInfo(ZNetPeer peer, ZPackage pkg)
    {
        string hostName = pkg.ReadString();
        string playerName = pkg.ReadString();
        peer.m_socket.m_hostName = hostName;
        peer.m_playerName = playerName;
        if (!IsAllowed(hostName, playerName))
        {
            Console.WriteLine("[Info   :ZNet] Refused " + playerName + " (" + hostName + "): not allowed");
            peer.m_rpc.Invoke("Error", "You are not allowed on this server.");
            Disconnect(peer);
            return;
        }
        peer.m_uid = NewUid();
        peer.m_characterID = new ZDOID(peer.m_uid, 1u);
        if (!m_world.m_playerHistory.Any(h => h.m_id.ToString() == hostName))
        {
            Splatform.PlatformUserID.TryParse(hostName, out var pid);
            m_world.m_playerHistory.Add(new CrossNetworkUserInfo { m_id = pid, m_displayName = playerName });
        }
        peer.m_rpc.Invoke("PeerInfo", ZDOMan.GetSessionID(), peer.m_uid);
        Console.WriteLine("[Info   :ZNet] Player " + playerName + " (" + hostName + ") joined as peer " + peer.m_uid);
        PeerConnected?.Invoke(peer);
    }

    private void RPC_ClientPeerInfo(ZNetPeer serverPeer, ZPackage pkg)
    {
        serverPeer.m_uid = pkg.ReadLong();
        // The dedicated server's own platform id, as the client's socket to it names it.
        serverPeer.m_socket.m_hostName = "Steam_" + serverPeer.m_uid;
        ZDOMan.s_sessionID = pkg.ReadLong();
        ZRoutedRpc.instance = new ZRoutedRpc(false);
        Console.WriteLine("[Info   :ZNet] Connected to the server as peer " + ZDOMan.GetSessionID());
        PeerConnected?.Invoke(serverPeer);
    }

    private static long NewUid()
    {
        var b = new byte[8];
        System.Security.Cryptography.RandomNumberGenerator.Fill(b);
        return Math.Abs(BitConverter.ToInt64(b, 0) % 1000000000000L) + 1;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsAllowed(string hostName, string playerName)
    {
        // Always true in this stub, so RPC_ServerPeerInfo never refuses anyone; the game's version
        // refuses a banned host name or player name and, when its permitted list is not empty, any
        // host name not on it.
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void InternalKick(ZNetPeer peer)
    {
        if (peer == null) return;
        Console.WriteLine("[Info   :ZNet] Kicking " + peer.m_playerName + " (" + peer.m_socket.GetHostName() + ")");
        peer.m_rpc.Invoke("Error", "You were kicked from the server.");
        Disconnect(peer);
    }

    public void Disconnect(ZNetPeer peer)
    {
        if (!m_peers.Contains(peer)) { peer.m_socket.Close(); return; }
        m_peers.Remove(peer);
        bool wasReady = peer.m_uid != 0;
        peer.m_socket.Close();
        if (wasReady)
        {
            Console.WriteLine("[Info   :ZNet] Peer " + peer.m_playerName + " (" + peer.m_uid + ") disconnected");
            if (m_isServer) ZDOMan.instance?.ForgetPeerObjects(peer.m_uid);
            PeerDisconnected?.Invoke(peer);
        }
    }

    private void Awake() { instance = this; }

    private void Update()
    {
        while (m_pendingAccepts.TryDequeue(out var client))
        {
            var peer = new ZNetPeer(new ZSteamSocket(client), false);
            RegisterPeerRpcs(peer);
            m_peers.Add(peer);
        }
        foreach (var peer in m_peers.ToList())
        {
            peer.m_rpc.Update();
            if (peer.m_socket.m_closed) Disconnect(peer);
        }
        if (!m_isServer) return;
        m_playerListTimer += Time.deltaTime;
        if (m_playerListTimer >= 1f)
        {
            m_playerListTimer = 0f;
            UpdatePlayerList();
            SendPlayerList();
        }
    }

    /// <summary>A client reports where its player stands (and whether it shows on the map).</summary>
    public void SetReferencePosition(Vector3 pos, bool publicPosition)
    {
        foreach (var peer in m_peers) if (peer.m_server) peer.m_rpc.Invoke("RefPos", pos, publicPosition);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlayerList()
    {
        m_players = GetConnectedPeers().Select(p =>
        {
            Splatform.PlatformUserID.TryParse(p.m_socket.GetHostName(), out var pid);
            return new PlayerInfo
            {
                m_name = p.m_playerName, m_host = p.m_socket.GetHostName(), m_characterID = p.m_characterID,
                m_userInfo = new CrossNetworkUserInfo { m_id = pid, m_displayName = p.m_playerName },
                m_publicPosition = p.m_publicRefPos, m_position = p.m_refPos,
            };
        }).ToList();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SendPlayerList()
    {
        var pkg = WritePlayerInfo(m_players);
        foreach (var peer in GetConnectedPeers()) peer.m_rpc.Invoke("PlayerList", pkg);
    }

    /// <summary>Packs a player list; a hidden player's position goes out as zero.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private ZPackage WritePlayerInfo(List<PlayerInfo> players)
    {
        var pkg = new ZPackage();
        pkg.Write(players.Count);
        foreach (var p in players)
        {
            pkg.Write(p.m_name ?? string.Empty);
            pkg.Write(p.m_host ?? string.Empty);
            pkg.Write(p.m_characterID);
            pkg.Write(p.m_publicPosition);
            pkg.Write(p.m_publicPosition ? p.m_position : Vector3.zero);
        }
        return pkg;
    }

    private void RPC_PlayerList(ZRpc rpc, ZPackage pkg)
    {
        var list = new List<PlayerInfo>();
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++)
        {
            var info = new PlayerInfo { m_name = pkg.ReadString(), m_host = pkg.ReadString(), m_characterID = pkg.ReadZDOID(), m_publicPosition = pkg.ReadBool(), m_position = pkg.ReadVector3() };
            Splatform.PlatformUserID.TryParse(info.m_host, out var pid);
            info.m_userInfo = new CrossNetworkUserInfo { m_id = pid, m_displayName = info.m_name };
            list.Add(info);
        }
        m_players = list;
    }
}
