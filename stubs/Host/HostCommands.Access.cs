// Host commands for the Access part (stand-in for time passing in the game): `!wait SECONDS` lets that much game
// time pass at once, so timers such as the Discord link grace run out without waiting in real time.
public static partial class HostCommands
{
    private static void RegisterAccess()
    {
        Add("wait", "SECONDS", a => UnityEngine.Engine.Tick(F(a[0])));
    }
}
