// The host program: stands in for the game's executable. `server` runs the dedicated server, `client` one
// player's game joined to it; each loads every plugin through the chainloader stand-in from its own root folder,
// runs the frame loop, and reads typed lines from standard input (see HostCommands).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

public static class Program
{
    public static bool IsServer;
    public static readonly Dictionary<string, string> Options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentQueue<string> Lines = new ConcurrentQueue<string>();
    public static volatile bool Quit;

    public static int Main(string[] args)
    {
        if (args.Length == 0 || (args[0] != "server" && args[0] != "client"))
        {
            Console.WriteLine("usage: NorvetecHost server --root DIR [--port N] [--admin PLATFORM_ID]\n" +
                              "       NorvetecHost client --root DIR [--port N] --name NAME --id PLATFORM_ID [--pos X,Z] [--without Norvetec.X,...]");
            return 2;
        }
        IsServer = args[0] == "server";
        for (int i = 1; i + 1 < args.Length; i += 2) Options[args[i].TrimStart('-')] = args[i + 1];
        string root = Opt("root", IsServer ? "server-root" : "client-root");
        int port = int.Parse(Opt("port", "2456"));
        Console.OutputEncoding = System.Text.Encoding.UTF8;
        Paths.SetGameRoot(root);

        // The plugins load first, then the game builds its scene and network, as BepInEx does.
        // `--without Norvetec.X,...` leaves those plugins out, as a player who has not installed them.
        var without = Opt("without", "").Split(',');
        var plugins = Directory.GetFiles(AppContext.BaseDirectory, "Norvetec.*.dll").Where(f => !f.EndsWith(".Tests.dll"))
            .Where(f => !without.Contains(Path.GetFileNameWithoutExtension(f))).Select(f => Assembly.LoadFrom(f)).ToList();
        Chainloader.Start(plugins);

        var main = new GameObject("_GameMain");
        main.AddComponent<ZNetScene>();
        main.AddComponent<ObjectDB>();
        new ZDOMan();
        var znet = main.AddComponent<ZNet>();
        if (IsServer)
        {
            var admins = new List<string>();
            string adminFile = Path.Combine(root, "adminlist.txt");
            if (File.Exists(adminFile)) admins.AddRange(File.ReadAllLines(adminFile).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("/")));
            if (Options.TryGetValue("admin", out var a)) admins.Add(a);
            znet.StartServer(port, admins);
        }
        else
        {
            ZNet.s_localPlayerName = Opt("name", "Player");
            ZNet.s_localHostName = Opt("id", "Steam_76561198000000001");
            main.AddComponent<MessageHud>();
            main.AddComponent<GameCamera>();
            main.AddComponent<Chat>();
            ZNet.PeerConnected += peer =>
            {
                var xz = Opt("pos", "0,0").Split(',');
                var player = Player.SpawnLocal(new Vector3(float.Parse(xz[0]), 0f, float.Parse(xz[1])));
                player.MoveTo(player.transform.position);
            };
            znet.Connect(port);
        }

        new Thread(ReadInput) { IsBackground = true }.Start();
        Engine.BeforeUpdate += () => { while (Lines.TryDequeue(out var line)) HostCommands.Handle(line); };
        HostCommands.RegisterAll();

        var clock = System.Diagnostics.Stopwatch.StartNew();
        double last = 0;
        while (!Quit)
        {
            double now = clock.Elapsed.TotalSeconds;
            // Each frame advances game time by the real time since the last frame, capped at 0.25
            // s, unlike Unity, whose Time.maximumDeltaTime defaults to about 0.333 s. For example,
            // after a 2 s stall the next tick passes 0.25 and the rest of that time is lost.
            Engine.Tick((float)Math.Min(0.25, now - last));
            last = now;
            Console.Out.Flush();
            Thread.Sleep(20);
        }
        return 0;
    }

    public static string Opt(string name, string fallback) { return Options.TryGetValue(name, out var v) ? v : fallback; }

    private static void ReadInput()
    {
        string line;
        while ((line = Console.ReadLine()) != null) Lines.Enqueue(line);
    }
}
