// The host's typed lines. In a client: `/word args` runs a console command, other text is chat, `!cmd args` does
// what the player does with mouse and keys. The server takes `!cmd args` too. Other files add commands in a
// `Register<Part>` method of this partial class, found by RegisterAll.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;

public static partial class HostCommands
{
    private static readonly Dictionary<string, (string usage, Action<string[]> run)> Table =
        new Dictionary<string, (string, Action<string[]>)>(StringComparer.OrdinalIgnoreCase);

    public static void Add(string name, string usage, Action<string[]> run) { Table[name] = (usage, run); }

    internal static void RegisterAll()
    {
        foreach (var m in typeof(HostCommands).GetMethods(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
                     .Where(m => m.Name.StartsWith("Register", StringComparison.Ordinal) && m.Name != nameof(RegisterAll)))
            m.Invoke(null, null);
    }

    internal static void Handle(string line)
    {
        line = line.Trim();
        if (line.Length == 0) return;
        try
        {
            if (line.StartsWith("!"))
            {
                var words = line.Substring(1).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length > 0 && Table.TryGetValue(words[0], out var cmd)) cmd.run(words.Skip(1).ToArray());
                else Console.WriteLine("[Host] Unknown host command. " + string.Join(", ", Table.Select(t => "!" + t.Key + " " + t.Value.usage)));
            }
            else if (Program.IsServer) Console.WriteLine("[Host] The server takes host commands (!name args) only.");
            else if (line.StartsWith("/"))
            {
                if (Chat.instance == null || !Chat.instance.TryRunCommand(line.Substring(1)))
                    Console.WriteLine("[Console] Unknown command: " + line);
            }
            else Chat.instance.SendText(Talker.Type.Normal, line);
        }
        catch (Exception ex)
        {
            Console.WriteLine("[Host] " + line + " failed: " + ex.Message);
        }
    }

    internal static float F(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }

    private static void RegisterBasics()
    {
        Add("quit", "", a => Program.Quit = true);
        Add("players", "", a =>
        {
            foreach (var p in ZNet.instance.GetPeers())
                Console.WriteLine("[Host] peer " + p.m_uid + " " + p.m_playerName + " " + p.m_socket.GetHostName() + " at " + p.m_refPos);
            Console.WriteLine("[Host] " + ZNet.instance.GetPeers().Count + " peer(s)");
        });
        Add("pieces", "[prefab]", a =>
        {
            var list = ZDOMan.instance.GetAllZDOs().Where(z => ZNetScene.instance.GetPrefab(z.GetPrefab()) != null
                && ZNetScene.instance.GetPrefab(z.GetPrefab()).GetComponent<Piece>() != null).ToList();
            foreach (var z in list)
            {
                string name = ZNetScene.instance.GetPrefab(z.GetPrefab()).name;
                if (a.Length > 0 && name != a[0]) continue;
                Console.WriteLine("[Host] piece " + z.m_uid + " " + name + " at " + z.GetPosition() + " creator " + z.GetLong(ZDOVars.s_creator));
            }
        });
        Add("press", "KEY", a => Input.PressKey(Key(a[0])));
        Add("hold", "KEY", a => Input.HoldKey(Key(a[0])));
        Add("release", "KEY", a => Input.ReleaseKey(Key(a[0])));
        Add("pos", "", a => Console.WriteLine("[Host] position " + Player.m_localPlayer.transform.position));
        Add("move", "X Z", a => Player.m_localPlayer.MoveTo(new Vector3(F(a[0]), 0f, F(a[1]))));
        Add("place", "PREFAB [DISTANCE]", a =>
        {
            var prefab = ZNetScene.instance.GetPrefab(a[0]);
            if (prefab == null || prefab.GetComponent<Piece>() == null) { Console.WriteLine("[Host] No piece prefab " + a[0]); return; }
            var player = Player.m_localPlayer;
            var at = player.transform.position + player.transform.forward * (a.Length > 1 ? F(a[1]) : 2f);
            var go = UnityEngine.Object.Instantiate(prefab, at, player.transform.rotation);
            go.name = prefab.name;
            go.GetComponent<Piece>().SetCreator(player.GetPlayerID());
            Console.WriteLine("[Host] Placed " + prefab.name + " " + go.GetComponent<ZNetView>().GetZDO().m_uid + " at " + at);
        });
    }

    private static KeyCode Key(string name) { return (KeyCode)Enum.Parse(typeof(KeyCode), name, true); }
}
