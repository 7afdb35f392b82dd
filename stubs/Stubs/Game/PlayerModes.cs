// Stand-in for the game's Player debug modes (god, ghost, no placement cost, debug fly), each change printed.
using System;

public partial class Player
{
    private bool m_godMode;
    private bool m_ghostMode;
    private bool m_noPlacementCost;
    private bool m_debugFly;

    public bool InGodMode() { return m_godMode; }
    public void SetGodMode(bool godMode) { m_godMode = godMode; PrintMode("God mode", godMode); }
    public void SetGhostMode(bool ghostmode) { m_ghostMode = ghostmode; PrintMode("Ghost mode", ghostmode); }
    public void SetNoPlacementCost(bool value) { m_noPlacementCost = value; PrintMode("No placement cost", value); }
    public bool InDebugFlyMode() { return m_debugFly; }
    /// <summary>
    /// Flips only the local flag; the game also stores debug fly in the player's ZDO.
    /// </summary>
    public void ToggleDebugFly() { m_debugFly = !m_debugFly; PrintMode("Fly mode", m_debugFly); }

    private void PrintMode(string mode, bool on) { Console.WriteLine("[Game] " + GetPlayerName() + " " + mode + " " + (on ? "on" : "off")); }
}
