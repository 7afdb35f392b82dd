// Host command for Core's config push (stand-in for a look at a plugin's settings in the running game, as a
// configuration manager window shows them): `!config GUID SECTION KEY` prints the live, in-memory value of that
// plugin's ConfigEntry, which may differ from what its .cfg file says.
using System;
using BepInEx.Bootstrap;
using BepInEx.Configuration;

public static partial class HostCommands
{
    private static void RegisterCore()
    {
        Add("config", "GUID SECTION KEY", a => Console.WriteLine("[Host] config " + a[0] + " [" + a[1] + "] " + a[2] + " = "
            + Chainloader.PluginInfos[a[0]].Instance.Config[new ConfigDefinition(a[1], a[2])].GetSerializedValue()));
    }
}
