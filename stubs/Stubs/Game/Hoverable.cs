// Stand-in for the game's hover interface: what an object shows when the player looks at it.
public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}
