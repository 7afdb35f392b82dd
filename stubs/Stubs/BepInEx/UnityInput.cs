// Stand-in for BepInEx's input shim (UnityInput.Current): the keys the game can read, answered by the Unity Input
// stand-in (keys pressed by the host's typed commands).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx
{
    public partial interface IInputSystem
    {
        bool GetKeyDown(KeyCode key);
        IEnumerable<KeyCode> SupportedKeyCodes { get; }
    }

    public static partial class UnityInput
    {
        private sealed class LegacyInput : IInputSystem
        {
            public bool GetKeyDown(KeyCode key) { return Input.GetKeyDown(key); }
            public IEnumerable<KeyCode> SupportedKeyCodes => Enum.GetValues(typeof(KeyCode)).Cast<KeyCode>();
        }

        public static IInputSystem Current { get; } = new LegacyInput();
    }
}
