// Stand-in for the game's minimap on a client: pins added and removed are kept and printed (nothing is drawn).
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }

    public partial class PinData
    {
        public string m_name;
    }

    private static Minimap s_instance;
    private readonly List<PinData> m_pins = new List<PinData>();

    /// <summary>The client's map (made with the client's first use of it; a dedicated server has none).</summary>
    public static Minimap instance
    {
        get
        {
            if (s_instance == null && ZNet.instance != null && !ZNet.instance.IsDedicated())
                s_instance = new GameObject("Minimap").AddComponent<Minimap>();
            return s_instance;
        }
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID, Splatform.PlatformUserID author)
    {
        var pin = new PinData { m_name = name };
        m_pins.Add(pin);
        Console.WriteLine("[Map] Pin " + type + " '" + name + "' at " + pos);
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        if (m_pins.Remove(pin)) Console.WriteLine("[Map] Pin '" + pin.m_name + "' removed");
    }
}
