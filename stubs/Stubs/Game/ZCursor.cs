// Stand-in for the game's cursor wrapper: shows the mouse cursor and sets its lock state through Unity's Cursor.
using UnityEngine;

public static partial class ZCursor
{
    public static void Show() { Cursor.visible = true; }
    public static CursorLockMode LockState { get => Cursor.lockState; set => Cursor.lockState = value; }
}
