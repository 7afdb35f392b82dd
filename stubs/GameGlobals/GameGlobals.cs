// Stand-in for the game's in-game console window (Console) and its version text (Version). In the host the console
// window is never shown: typed `/cmd` lines run without it.
public partial class Console
{
    public static bool IsVisible() { return false; }
}

public partial class Version
{
    public static string GetVersionString(bool includeMercurialHash = false) { return UnityEngine.Application.version; }
}
