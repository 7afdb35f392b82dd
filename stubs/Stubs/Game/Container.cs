// Stand-in for the game's chest storage component: its presence on a chest prefab and the access check made
// when a player opens it (every chest is open to all; plugins may patch CheckAccess).
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Container : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckAccess(long playerID) { return true; }
}
