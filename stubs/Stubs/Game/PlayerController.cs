// Stand-in for the game's player controller: whether this frame's keys and mouse go to the player (TakeInput).
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class PlayerController : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput() { return true; }
}
