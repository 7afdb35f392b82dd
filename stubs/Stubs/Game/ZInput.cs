// Stand-in for the game's input bindings: a named button is down in the frame its key was pressed.
using System.Collections.Generic;
using UnityEngine;

public static partial class ZInput
{
    private static readonly Dictionary<string, KeyCode> Buttons = new Dictionary<string, KeyCode>
    {
        { "Chat", KeyCode.Return },
    };

    public static bool GetButtonDown(string name) { return Buttons.TryGetValue(name, out var key) && Input.GetKeyDown(key); }
}
