// Host commands for what a player sees of the map and the world's drawn lines: `!map` prints the player list the
// server last sent (names, shown or hidden, positions), `!hide` hides the player's own position on the map, and
// `!lines` prints each LineRenderer's points (the stand-in draws nothing).
using System;
using System.Linq;
using UnityEngine;

public static partial class HostCommands
{
    private static void RegisterGuilds()
    {
        Add("map", "", a =>
        {
            foreach (var p in ZNet.instance.GetPlayerList())
                Console.WriteLine("[Host] map " + p.m_name + " " + (p.m_publicPosition ? "shown at " + p.m_position : "hidden"));
            Console.WriteLine("[Host] map: " + ZNet.instance.GetPlayerList().Count + " player(s)");
        });
        Add("hide", "", a => ZNet.instance.SetReferencePosition(Player.m_localPlayer.transform.position, false));
        Add("lines", "", a =>
        {
            foreach (var lr in UnityEngine.Object.FindObjectsOfType<LineRenderer>())
                Console.WriteLine("[Host] line " + lr.name + " " + lr.positionCount + " point(s)" + (lr.loop ? " loop" : string.Empty) + ": "
                    + string.Join(" ", Enumerable.Range(0, Math.Min(4, lr.positionCount)).Select(i => lr.GetPosition(i).ToString())) + " ...");
        });
    }
}
