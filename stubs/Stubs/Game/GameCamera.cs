// Stand-in for the game's camera (GameCamera) on a client: only its free-fly (photo) mode, printed when it toggles.
using System;
using UnityEngine;

public partial class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    private bool m_freeFly;
    private bool m_mouseCapture = true;

    private void Awake() { instance = this; }

    public void ToggleFreeFly()
    {
        m_freeFly = !m_freeFly;
        Console.WriteLine("[Game] Free camera " + (m_freeFly ? "on" : "off"));
    }

    public static bool InFreeFly() { return instance != null && instance.m_freeFly; }
}
