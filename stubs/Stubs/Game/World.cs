// Stand-in for the game's world: ZDOs (networked objects with prefab, position, owner and keyed values) held by
// the server and copied to every client when they change (a client's own ZDOs go to the server the same way),
// ZNetView linking a scene object to its ZDO, ZNetScene holding the prefabs (built by the GameContent.Build*
// methods) and spawning an object for each ZDO, and the Player with its character ZDO.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

public static partial class ZDOVars
{
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_creatorIndex = "creatorIndex".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_playerName = "playerName".GetStableHashCode();
}

public partial class ZDO
{
    public ZDOID m_uid;
    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private long m_owner;
    internal readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
    public uint DataRevision { get; set; }
    public ushort OwnerRevision { get; set; }

    public ZDO(ZDOID uid, Vector3 pos) { m_uid = uid; m_position = pos; }

    public int GetPrefab() { return m_prefab; }
    public void SetPrefab(int prefab) { m_prefab = prefab; Changed(); }
    public Vector3 GetPosition() { return m_position; }
    public void SetPosition(Vector3 pos) { if (pos != m_position) { m_position = pos; Changed(); } }
    public Quaternion GetRotation() { return m_rotation; }
    public void SetRotation(Quaternion rot) { m_rotation = rot; Changed(); }
    public bool IsOwner() { return m_owner == ZDOMan.GetSessionID(); }
    public void SetOwner(long uid) { if (m_owner != uid) { m_owner = uid; OwnerRevision++; Changed(); } }
    public bool IsValid() { return ZDOMan.instance != null && ZDOMan.instance.GetZDO(m_uid) == this; }

    private void Changed() { DataRevision++; ZDOMan.instance?.MarkDirty(this); }
    private void SetValue(int hash, object value) { m_values[hash] = value; Changed(); }
    private T GetValue<T>(int hash, T defaultValue) { return m_values.TryGetValue(hash, out var v) && v is T t ? t : defaultValue; }

    public void Set(string name, int value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, long value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, float value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, bool value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, string value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, Vector3 value) { Set(name.GetStableHashCode(), value); }
    /// <summary>
    /// Only int, long, float, bool (kept as int), string and Vector3 values can be set in this
    /// stub, while the game's ZDO also holds Quaternion, byte array and ZDOID values.
    /// </summary>
    public void Set(int hash, int value, bool okForNotOwner = false) { SetValue(hash, value); }
    public void Set(int hash, long value) { SetValue(hash, value); }
    public void Set(int hash, float value) { SetValue(hash, value); }
    public void Set(int hash, bool value) { SetValue(hash, value ? 1 : 0); }
    public void Set(int hash, string value) { SetValue(hash, value ?? string.Empty); }
    public void Set(int hash, Vector3 value) { SetValue(hash, value); }

    public int GetInt(string name, int defaultValue = 0) { return GetInt(name.GetStableHashCode(), defaultValue); }
    public long GetLong(string name, long defaultValue = 0L) { return GetLong(name.GetStableHashCode(), defaultValue); }
    public float GetFloat(string name, float defaultValue = 0f) { return GetFloat(name.GetStableHashCode(), defaultValue); }
    public bool GetBool(string name, bool defaultValue = false) { return GetBool(name.GetStableHashCode(), defaultValue); }
    public string GetString(string name, string defaultValue = "") { return GetString(name.GetStableHashCode(), defaultValue); }
    public int GetInt(int hash, int defaultValue = 0) { return GetValue(hash, defaultValue); }
    public long GetLong(int hash, long defaultValue = 0L) { return GetValue(hash, defaultValue); }
    public float GetFloat(int hash, float defaultValue = 0f) { return GetValue(hash, defaultValue); }
    public bool GetBool(int hash, bool defaultValue = false) { return GetValue(hash, defaultValue ? 1 : 0) != 0; }
    public string GetString(int hash, string defaultValue = "") { return GetValue(hash, defaultValue); }

    internal void Serialize(ZPackage pkg)
    {
        pkg.Write(m_uid); pkg.Write(m_prefab); pkg.Write(m_position); pkg.Write(m_rotation); pkg.Write(m_owner);
        pkg.Write(DataRevision);
        pkg.Write(m_values.Count);
        foreach (var kv in m_values)
        {
            pkg.Write(kv.Key);
            switch (kv.Value)
            {
                case int i: pkg.Write((byte)0); pkg.Write(i); break;
                case long l: pkg.Write((byte)1); pkg.Write(l); break;
                case float f: pkg.Write((byte)2); pkg.Write(f); break;
                case string s: pkg.Write((byte)3); pkg.Write(s); break;
                case Vector3 v: pkg.Write((byte)4); pkg.Write(v); break;
            }
        }
    }

    internal void Deserialize(ZPackage pkg)
    {
        m_prefab = pkg.ReadInt(); m_position = pkg.ReadVector3(); m_rotation = pkg.ReadQuaternion(); m_owner = pkg.ReadLong();
        DataRevision = pkg.ReadUInt();
        m_values.Clear();
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++)
        {
            int key = pkg.ReadInt();
            switch (pkg.ReadByte())
            {
                case 0: m_values[key] = pkg.ReadInt(); break;
                case 1: m_values[key] = pkg.ReadLong(); break;
                case 2: m_values[key] = pkg.ReadSingle(); break;
                case 3: m_values[key] = pkg.ReadString(); break;
                case 4: m_values[key] = pkg.ReadVector3(); break;
            }
        }
    }
}

public partial class ZDOMan
{
    public static ZDOMan instance;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private readonly HashSet<ZDO> m_dirty = new HashSet<ZDO>();
    private readonly List<ZDOID> m_destroySendList = new List<ZDOID>();
    private uint m_nextUid = 2;
    private bool m_applyingRemote;

    public ZDOMan()
    {
        instance = this;
        ZNet.PeerConnected += OnPeerConnected;
        ZNet.PeerDisconnected += peer => m_peers.Remove(peer);
    }

    public ZDO GetZDO(ZDOID id) { return id.IsNone() ? null : (m_objectsByID.TryGetValue(id, out var z) ? z : null); }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(GetSessionID(), m_nextUid++), position);
        return AddNew(zdo, prefabHash);
    }

    /// <summary>A ZDO with a fixed id (a player's character is (session id, 1)).</summary>
    public ZDO CreateNewZDO(ZDOID uid, Vector3 position, int prefabHash) { return AddNew(new ZDO(uid, position), prefabHash); }

    private ZDO AddNew(ZDO zdo, int prefabHash)
    {
        m_objectsByID[zdo.m_uid] = zdo;
        zdo.SetOwner(GetSessionID());
        zdo.SetPrefab(prefabHash);
        return zdo;
    }

    /// <summary>
    /// This stub removes the ZDO at once, whoever owns it, while the game's ZDOMan only queues a
    /// destroy for a ZDO that the local process owns.
    /// </summary>
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !m_objectsByID.Remove(zdo.m_uid)) return;
        m_dirty.Remove(zdo);
        if (!m_applyingRemote) m_destroySendList.Add(zdo.m_uid);
        ZNetScene.instance?.OnZDODestroyed(zdo);
    }

    /// <summary>Adds every ZDO of the prefab to the list; true once the whole world has been walked.</summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        // This walks the whole world in one call, always returns true and leaves index as the
        // count of matches; the game's version walks a share of the sectors per call and returns
        // false until the last.
        int hash = prefab.GetStableHashCode();
        var all = m_objectsByID.Values.Where(z => z.GetPrefab() == hash).OrderBy(z => z.m_uid.UserID).ThenBy(z => z.m_uid.ID).ToList();
        zdos.AddRange(all.Skip(index));
        index = all.Count;
        return true;
    }

    public IEnumerable<ZDO> GetAllZDOs() { return m_objectsByID.Values.ToList(); }

    internal void MarkDirty(ZDO zdo) { if (!m_applyingRemote && m_objectsByID.ContainsKey(zdo.m_uid)) m_dirty.Add(zdo); }

    private void OnPeerConnected(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register("ZDOData", (rpc, pkg) => RPC_ZDOData(peer, pkg.ReadPackage()));
        if (ZNet.instance.IsServer()) SendZDOs(peer, m_objectsByID.Values.ToList(), new List<ZDOID>());
    }

    /// <summary>Sends changed and destroyed ZDOs: the server to every client, a client to the server.</summary>
    public void Update()
    {
        UpdateStats();
        if (ZNet.instance == null || (m_dirty.Count == 0 && m_destroySendList.Count == 0)) return;
        var changed = m_dirty.ToList();
        var destroyed = m_destroySendList.ToList();
        m_dirty.Clear();
        m_destroySendList.Clear();
        // Every changed ZDO goes to every connected peer in the same frame here, while the game's
        // ZDOMan sends each peer only ZDOs in zones near it, a limited amount at a time.
        foreach (var peer in ZNet.instance.GetConnectedPeers()) SendZDOs(peer, changed, destroyed);
        m_nextSendPeer = m_peers.Count > 0 ? (m_nextSendPeer + 1) % m_peers.Count : 0;
    }

    private static void SendZDOs(ZNetPeer peer, List<ZDO> changed, List<ZDOID> destroyed)
    {
        instance.m_zdosSent += changed.Count;
        var pkg = new ZPackage();
        pkg.Write(changed.Count);
        foreach (var z in changed) z.Serialize(pkg);
        pkg.Write(destroyed.Count);
        foreach (var id in destroyed) pkg.Write(id);
        peer.m_rpc.Invoke("ZDOData", pkg);
    }

    private void RPC_ZDOData(ZNetPeer from, ZPackage pkg)
    {
        // Incoming data always overwrites the local ZDO here, whatever its DataRevision, while the
        // game's ZDOMan drops data whose revision is not newer than its own.
        bool server = ZNet.instance.IsServer();
        int n = pkg.ReadInt();
        m_zdosRecv += n;
        var changed = new List<ZDO>();
        for (int i = 0; i < n; i++)
        {
            var id = pkg.ReadZDOID();
            bool isNew = !m_objectsByID.TryGetValue(id, out var zdo);
            if (isNew) zdo = new ZDO(id, Vector3.zero);
            m_applyingRemote = true;
            try { zdo.Deserialize(pkg); } finally { m_applyingRemote = false; }
            m_objectsByID[id] = zdo;
            changed.Add(zdo);
            if (isNew) ZNetScene.instance?.OnZDOCreated(zdo);
            else ZNetScene.instance?.OnZDOChanged(zdo);
        }
        int d = pkg.ReadInt();
        var destroyed = new List<ZDOID>();
        for (int i = 0; i < d; i++)
        {
            var id = pkg.ReadZDOID();
            destroyed.Add(id);
            if (m_objectsByID.TryGetValue(id, out var zdo))
            {
                m_applyingRemote = true;
                try { DestroyZDO(zdo); } finally { m_applyingRemote = false; }
            }
        }
        // The server passes a client's changes on to the other clients.
        if (server)
            foreach (var peer in ZNet.instance.GetConnectedPeers())
                if (peer != from) SendZDOs(peer, changed, destroyed);
    }

    internal void ForgetPeerObjects(long uid)
    {
        foreach (var zdo in m_objectsByID.Values.Where(z => z.m_uid.UserID == uid && z.m_uid.ID == 1u).ToList()) DestroyZDO(zdo);
    }
}

public partial class ZNetView : MonoBehaviour
{
    /// <summary>Set while the game builds prefabs, so their views make no ZDO.</summary>
    public static bool m_forceDisableInit;
    internal static ZDO m_useInitZDO;
    private ZDO m_zdo;

    private void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        if (m_useInitZDO != null) { m_zdo = m_useInitZDO; m_useInitZDO = null; }
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.SetRotation(transform.rotation);
        }
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    public ZDO GetZDO() { return m_zdo; }
    public bool IsValid() { return m_zdo != null && m_zdo.IsValid(); }
    public bool IsOwner() { return m_zdo != null && m_zdo.IsOwner(); }
    public string GetPrefabName() { return Utils.GetPrefabName(gameObject); }
    internal void ResetZDO() { m_zdo = null; }

    public void Destroy()
    {
        if (m_zdo != null) ZDOMan.instance?.DestroyZDO(m_zdo);
        UnityEngine.Object.Destroy(gameObject);
    }
}

public static partial class Utils
{
    public static string GetPrefabName(GameObject gameObject) { return GetPrefabName(gameObject.name); }
    public static string GetPrefabName(string name)
    {
        int i = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (i >= 0 ? name.Substring(0, i) : name).Trim();
    }
}

/// <summary>The world's content: each GameContent.Build* method adds its prefabs (Prefabs), item prefabs (Items,
/// which are prefabs too) and recipes once, before ZNetScene and ObjectDB wake and take them.</summary>
public static partial class GameContent
{
    /// <summary>Hidden, inactive parent of every prefab (prefabs are templates, never live objects).</summary>
    public static Transform PrefabRoot;
    public static readonly List<GameObject> Prefabs = new List<GameObject>();
    public static readonly List<GameObject> Items = new List<GameObject>();
    public static readonly List<Recipe> Recipes = new List<Recipe>();

    /// <summary>Makes an inactive-parented prefab named <paramref name="name"/> with the given components.</summary>
    public static GameObject MakePrefab(string name, params Type[] components)
    {
        ZNetView.m_forceDisableInit = true;
        try
        {
            var go = new GameObject(name, components);
            go.transform.SetParent(PrefabRoot);
            return go;
        }
        finally { ZNetView.m_forceDisableInit = false; }
    }

    internal static void BuildAll()
    {
        if (PrefabRoot != null) return;
        var root = new GameObject("_Prefabs");
        root.SetActive(false);
        PrefabRoot = root.transform;
        foreach (var m in typeof(GameContent).GetMethods(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
                     .Where(m => m.Name.StartsWith("Build", StringComparison.Ordinal) && m.Name != nameof(BuildAll))
                     .OrderBy(m => m.Name, StringComparer.Ordinal))
            m.Invoke(null, null);
    }

    private static void BuildPlayer()
    {
        Prefabs.Add(MakePrefab("Player", typeof(ZNetView), typeof(Player)));
    }
}

public partial class Recipe : ScriptableObject
{
}

public partial class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        GameContent.BuildAll();
        m_items.AddRange(GameContent.Items);
        m_recipes.AddRange(GameContent.Recipes);
    }

    /// <summary>
    /// This searches m_items on every call, so items added after Awake are found too, while the
    /// game's ObjectDB looks names up in a hash table filled from m_items.
    /// </summary>
    public GameObject GetItemPrefab(string name) { return m_items.FirstOrDefault(i => i != null && i.name == name); }
    public GameObject GetItemPrefab(int hash) { return m_items.FirstOrDefault(i => i != null && i.name.GetStableHashCode() == hash); }
}

public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        GameContent.BuildAll();
        m_prefabs.AddRange(GameContent.Prefabs);
        m_prefabs.AddRange(GameContent.Items);
        foreach (var p in m_prefabs.Concat(m_nonNetViewPrefabs)) m_namedPrefabs[p.name.GetStableHashCode()] = p;
    }

    public GameObject GetPrefab(string name) { return GetPrefab(name.GetStableHashCode()); }
    public GameObject GetPrefab(int hash)
    {
        // A hash missing from the table falls back to a search of m_prefabs and is then cached, so
        // prefabs added after Awake are found; the game's ZNetScene returns null for any hash not
        // in its table.
        if (m_namedPrefabs.TryGetValue(hash, out var p)) return p;
        p = m_prefabs.FirstOrDefault(x => x != null && x.name.GetStableHashCode() == hash);
        if (p != null) m_namedPrefabs[hash] = p;
        return p;
    }
    public List<string> GetPrefabNames() { return m_prefabs.Concat(m_nonNetViewPrefabs).Select(p => p.name).ToList(); }

    internal void AddInstance(ZDO zdo, ZNetView view) { m_instances[zdo] = view; }
    public ZNetView FindInstance(ZDO zdo) { return zdo != null && m_instances.TryGetValue(zdo, out var v) ? v : null; }

    /// <summary>Spawns the scene object of a ZDO that arrived from another process.</summary>
    internal void OnZDOCreated(ZDO zdo)
    {
        // This spawns an object for every arriving ZDO, wherever it stands, while the game's
        // ZNetScene creates objects only for ZDOs in the active area around the player and removes
        // them when that area moves away.
        var prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null || prefab.GetComponent<ZNetView>() == null) return;
        ZNetView.m_useInitZDO = zdo;
        var go = UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        ZNetView.m_useInitZDO = null;
        go.name = prefab.name;
    }

    internal void OnZDOChanged(ZDO zdo)
    {
        var view = FindInstance(zdo);
        // Only the position follows the ZDO here, and only for objects this process does not own;
        // in the game a ZSyncTransform component moves such objects, rotation included.
        if (view != null && !zdo.IsOwner()) view.transform.position = zdo.GetPosition();
    }

    internal void OnZDODestroyed(ZDO zdo)
    {
        if (m_instances.TryGetValue(zdo, out var view))
        {
            m_instances.Remove(zdo);
            view.ResetZDO();
            if (view != null) UnityEngine.Object.Destroy(view.gameObject);
        }
    }

    private void Update() { ZDOMan.instance?.Update(); }
}

public partial class Character : MonoBehaviour
{
    protected ZNetView m_nview;
    public string m_name = string.Empty;

    protected virtual void Awake() { m_nview = GetComponent<ZNetView>(); }

    public ZNetView GetNView() { return m_nview; }
}

public partial class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory();
    public Inventory GetInventory() { return m_inventory; }
}

public partial class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    private string m_playerName = string.Empty;
    private long m_playerID;

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
    }

    private void OnDestroy() { s_players.Remove(this); if (m_localPlayer == this) m_localPlayer = null; }

    public static List<Player> GetAllPlayers() { return s_players; }

    public string GetPlayerName()
    {
        var zdo = m_nview != null ? m_nview.GetZDO() : null;
        return zdo != null ? zdo.GetString(ZDOVars.s_playerName, m_playerName) : m_playerName;
    }

    public long GetPlayerID()
    {
        var zdo = m_nview != null ? m_nview.GetZDO() : null;
        return zdo != null ? zdo.GetLong(ZDOVars.s_playerID, m_playerID) : m_playerID;
    }

    /// <summary>The local player's profile id: the digits of its platform id (stable across sessions).</summary>
    public static long ProfileIdFor(string hostName)
    {
        int sep = hostName.LastIndexOf('_');
        return long.TryParse(hostName.Substring(sep + 1), out var id) ? id : Math.Abs((long)hostName.GetStableHashCode());
    }

    /// <summary>Spawns the local player's character at the given point (its ZDO id is (session id, 1)).</summary>
    public static Player SpawnLocal(Vector3 position)
    {
        ZNetView.m_useInitZDO = ZDOMan.instance.CreateNewZDO(new ZDOID(ZDOMan.GetSessionID(), 1u), position, "Player".GetStableHashCode());
        var go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), position, Quaternion.identity);
        go.name = "Player";
        var player = go.GetComponent<Player>();
        player.m_playerName = ZNet.s_localPlayerName;
        player.m_playerID = ProfileIdFor(ZNet.s_localHostName);
        var zdo = player.m_nview.GetZDO();
        zdo.Set(ZDOVars.s_playerName, player.m_playerName);
        zdo.Set(ZDOVars.s_playerID, player.m_playerID);
        m_localPlayer = player;
        return player;
    }

    /// <summary>Moves the player (and its character ZDO, which the server sees).</summary>
    public void MoveTo(Vector3 pos)
    {
        transform.position = pos;
        if (m_nview != null && m_nview.GetZDO() != null) m_nview.GetZDO().SetPosition(pos);
        ZNet.instance?.SetReferencePosition(pos, true);
    }

    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        // This moves at once, ignores rot and distantTeleport and always returns true, while the
        // game's Player starts a teleport that finishes over later frames and returns false while
        // one is already under way.
        MoveTo(pos);
        Console.WriteLine("[Game] " + GetPlayerName() + " teleported to " + pos);
        return true;
    }
}

public partial class Inventory
{
}

public partial class Piece : MonoBehaviour
{
    public string m_name = string.Empty;
    protected ZNetView m_nview;

    private void Awake() { m_nview = GetComponent<ZNetView>(); SetCreatorIndex(); }

    public void SetCreator(long uid)
    {
        if (m_nview != null && m_nview.GetZDO() != null) m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
    }

    public long GetCreator()
    {
        return m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetLong(ZDOVars.s_creator, 0L) : 0L;
    }

    public int GetCreatorPlatformUserIdIndex()
    {
        return m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetInt(ZDOVars.s_creatorIndex, -1) : -1;
    }
}
