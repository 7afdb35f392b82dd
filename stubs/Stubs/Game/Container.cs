// Stand-in for the game's chest storage component: its presence on a chest prefab, and opening it (Interact),
// which asks CheckAccess with the opener's character id (every chest is open to all; plugins may patch CheckAccess).
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Container : MonoBehaviour, Interactable
{
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        bool open = CheckAccess(user.GetNView().GetZDO().m_uid.UserID);
        System.Console.WriteLine("[Game] " + Utils.GetPrefabName(gameObject) + (open ? " opened" : " refused"));
        return open;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckAccess(long playerID) { return true; }
}
