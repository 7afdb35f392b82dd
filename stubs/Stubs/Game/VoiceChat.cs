// Stand-in for what VoiceChat reads of the game's screens and characters: whether the text-entry dialog (TextInput),
// the pause menu (Menu) or the inventory screen (InventoryGui) is shown (the host opens none of them), and a
// character's head point (1.8 m above its feet).
using UnityEngine;

public partial class TextInput
{
    public static bool IsVisible() { return false; }
}

public partial class Menu
{
    public static bool IsVisible() { return false; }
}

public partial class InventoryGui
{
    public static bool IsVisible() { return false; }
}

public partial class Character
{
    public Vector3 GetHeadPoint() { return transform.position + Vector3.up * 1.8f; }
}
