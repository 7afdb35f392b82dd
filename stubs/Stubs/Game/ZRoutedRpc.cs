// Stand-in for the game's routed RPCs: methods registered by name (hashed) and invoked on one peer or on
// everybody; a client's call goes to the server, which delivers it locally, forwards it to the target peer,
// or both for Everybody — as the game routes them. Arguments travel as ZRpc-serialized packages.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public static long Everybody = 0L;

    public partial class RoutedRPCData
    {
        public long m_msgID;
        public long m_senderPeerID;
        public long m_targetPeerID;
        public ZDOID m_targetZDO;
        public int m_methodHash;
        public ZPackage m_parameters = new ZPackage();

        public void Serialize(ZPackage pkg)
        {
            pkg.Write(m_msgID); pkg.Write(m_senderPeerID); pkg.Write(m_targetPeerID);
            pkg.Write(m_targetZDO); pkg.Write(m_methodHash); pkg.Write(m_parameters);
        }

        public void Deserialize(ZPackage pkg)
        {
            m_msgID = pkg.ReadLong(); m_senderPeerID = pkg.ReadLong(); m_targetPeerID = pkg.ReadLong();
            m_targetZDO = pkg.ReadZDOID(); m_methodHash = pkg.ReadInt(); m_parameters = pkg.ReadPackage();
        }
    }

    private sealed class RoutedMethod
    {
        public string Name;
        public Type[] Types;
        public Delegate Action;
    }

    private readonly bool m_server;
    private long m_rpcMsgID = 1;
    private readonly Dictionary<int, RoutedMethod> m_functions = new Dictionary<int, RoutedMethod>();

    public ZRoutedRpc(bool server)
    {
        m_server = server;
        if (!server)
        {
            Register<int, string>("ShowMessage", (sender, type, text) => MessageHud.instance?.ShowMessage((MessageHud.MessageType)type, text));
            Register<Vector3, int, UserInfo, string>("ChatMessage", (sender, pos, type, user, text) => Chat.instance?.RPC_ChatMessage(sender, pos, type, user, text));
        }
    }

    public void Register(string name, Action<long> f) { Add(name, f); }
    public void Register<T>(string name, Action<long, T> f) { Add(name, f, typeof(T)); }
    public void Register<T, U>(string name, Action<long, T, U> f) { Add(name, f, typeof(T), typeof(U)); }
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) { Add(name, f, typeof(T), typeof(U), typeof(V)); }
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) { Add(name, f, typeof(T), typeof(U), typeof(V), typeof(B)); }

    private void Add(string name, Delegate f, params Type[] types)
    {
        int hash = name.GetStableHashCode();
        if (m_functions.ContainsKey(hash)) throw new InvalidOperationException("Routed RPC already registered: " + name);
        m_functions[hash] = new RoutedMethod { Name = name, Types = types, Action = f };
    }

    public void InvokeRoutedRPC(string methodName, params object[] parameters)
    {
        InvokeRoutedRPC(Everybody, methodName, parameters);
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        var data = new RoutedRPCData
        {
            m_msgID = ZDOMan.GetSessionID() + m_rpcMsgID++,
            m_senderPeerID = ZDOMan.GetSessionID(),
            m_targetPeerID = targetPeerID,
            m_targetZDO = ZDOID.None,
            m_methodHash = methodName.GetStableHashCode(),
        };
        ZRpc.Serialize(parameters, ref data.m_parameters);
        data.m_parameters.SetPos(0);
        if (targetPeerID == ZDOMan.GetSessionID() || targetPeerID == Everybody) HandleRoutedRPC(data);
        if (targetPeerID != ZDOMan.GetSessionID()) RouteRPC(data);
    }

    /// <summary>Sends the call on: a client to the server; the server to the target peer or to every other peer.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RouteRPC(RoutedRPCData rpcData)
    {
        var pkg = new ZPackage();
        rpcData.Serialize(pkg);
        if (ZNet.instance == null) return;
        foreach (var peer in ZNet.instance.GetPeers())
        {
            if (!peer.IsReady()) continue;
            if (m_server)
            {
                if (rpcData.m_targetPeerID == Everybody ? peer.m_uid == rpcData.m_senderPeerID : peer.m_uid != rpcData.m_targetPeerID)
                    continue;
            }
            peer.m_rpc.Invoke("RoutedRPC", pkg);
        }
    }

    internal void HandleRoutedRPC(ZNetPeer from, ZPackage pkg)
    {
        var data = new RoutedRPCData();
        data.Deserialize(pkg);
        if (m_server)
        {
            // The server keeps a forwarded call's origin as its sender.
            if (data.m_targetPeerID != ZDOMan.GetSessionID()) RouteRPC(data);
            if (data.m_targetPeerID != ZDOMan.GetSessionID() && data.m_targetPeerID != Everybody) return;
        }
        HandleRoutedRPC(data);
    }

    private void HandleRoutedRPC(RoutedRPCData data)
    {
        if (!m_functions.TryGetValue(data.m_methodHash, out var method)) return;
        try
        {
            var args = new List<object> { data.m_senderPeerID };
            data.m_parameters.SetPos(0);
            args.AddRange(ZRpc.Deserialize(method.Types, data.m_parameters));
            method.Action.DynamicInvoke(args.ToArray());
        }
        catch (Exception ex)
        {
            Console.WriteLine("[Error  :ZRoutedRpc] " + method.Name + ": " + (ex.InnerException ?? ex));
        }
    }
}

public partial class ZDOMan
{
    internal static long s_sessionID = 0x5E5E5E;

    /// <summary>This process's peer id: the server's own, or the one the server gave this client.</summary>
    public static long GetSessionID() { return s_sessionID; }
}

public partial class Talker
{
    public enum Type { Whisper, Normal, Shout, Ping }
}

public partial class MessageHud : MonoBehaviour
{
    public static MessageHud instance;
    public enum MessageType { TopLeft = 1, Center = 2 }

    private void Awake() { instance = this; }

    public void ShowMessage(MessageType type, string text)
    {
        // Writes the message to the console instead of showing it on screen as the game's HUD
        // does.
        Console.WriteLine("[HUD " + type + "] " + text);
    }
}

/// <summary>The console: registered commands run by name with the typed words as Args (Args[0] is the command).</summary>
public partial class Terminal : MonoBehaviour
{
    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);

    public delegate object ConsoleEventFailable(ConsoleEventArgs args);

    public partial class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;
        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Context = context;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }

    public partial class ConsoleCommand
    {
        public string Command;
        public string Description;
        private readonly ConsoleEventFailable m_actionFailable;

        /// <summary>
        /// Every flag after action is ignored here, and every command runs for anyone; the game's
        /// console uses these flags to limit who may run a command and when.
        /// </summary>
        public ConsoleCommand(string command, string description, ConsoleEventFailable action, bool isCheat = false,
            bool isNetwork = false, bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false,
            bool alwaysRefreshTabOptions = false, object tabOptionsFetcher = null, bool remoteCommand = false,
            bool onlyAdmin = false, bool onlyInBuild = false)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            m_actionFailable = action;
            commands[Command] = this;
        }

        public object RunAction(ConsoleEventArgs args)
        {
            var result = m_actionFailable(args);
            if (result is string s && args.Context != null) args.Context.AddString(s);
            return result;
        }
    }

    /// <summary>Runs a typed console line; false when no command has that name.</summary>
    public bool TryRunCommand(string line)
    {
        var args = new ConsoleEventArgs(line, this);
        if (args.Args.Length == 0 || !commands.TryGetValue(args.Args[0], out var cmd)) return false;
        cmd.RunAction(args);
        return true;
    }

    public virtual void AddString(string text)
    {
        Console.WriteLine("[Console] " + text);
    }
}

public partial class Chat : Terminal
{
    public static Chat instance;

    private void Awake() { instance = this; }

    public override void AddString(string text)
    {
        Console.WriteLine("[Chat] " + text);
    }

    /// <summary>What the player types into the chat box goes to everybody.</summary>
    public void SendText(Talker.Type type, string text)
    {
        var pos = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
        ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.Everybody, "ChatMessage", pos, (int)type,
            new UserInfo { Name = ZNet.s_localPlayerName, UserId = ZNet.s_localHostName }, text);
    }

    public void RPC_ChatMessage(long sender, Vector3 position, int type, UserInfo userInfo, string text)
    {
        OnNewChatMessage(null, sender, position, (Talker.Type)type, userInfo, text);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewChatMessage(GameObject go, long senderID, Vector3 pos, Talker.Type type, UserInfo user, string text)
    {
        AddString((type == Talker.Type.Shout ? "(shout) " : string.Empty) + user.GetDisplayName() + ": " + text);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { }
}
