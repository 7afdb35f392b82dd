// Host commands for what the player does with items and the piece in front: `!give ITEM N` puts items in the
// inventory, `!inventory` prints it, `!interact` uses the nearest interactable object within reach (printing its
// hover text), `!remove [PREFAB]` takes down the nearest placed piece (the world removes its object everywhere).
using System;
using System.Linq;
using UnityEngine;

public static partial class HostCommands
{
    private static void RegisterEconomy()
    {
        Add("give", "ITEM COUNT", a =>
        {
            bool ok = Player.m_localPlayer.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(a[0]), int.Parse(a[1]));
            Console.WriteLine(ok ? "[Host] Gave " + a[1] + " " + a[0] : "[Host] No item " + a[0]);
        });
        Add("inventory", "", a =>
        {
            foreach (var item in Player.m_localPlayer.GetInventory().GetAllItems())
                Console.WriteLine("[Host] item " + item.m_shared.m_name + " x" + item.m_stack);
            Console.WriteLine("[Host] " + Player.m_localPlayer.GetInventory().GetAllItems().Count + " stack(s)");
        });
        Add("interact", "", a =>
        {
            var player = Player.m_localPlayer;
            var target = UnityEngine.Object.FindObjectsOfType<MonoBehaviour>().OfType<Interactable>().Cast<MonoBehaviour>()
                .Where(m => m.gameObject.activeInHierarchy && Vector3.Distance(m.transform.position, player.transform.position) <= 3f)
                .OrderBy(m => Vector3.Distance(m.transform.position, player.transform.position)).FirstOrDefault();
            if (target == null) { Console.WriteLine("[Host] Nothing to interact with in reach"); return; }
            if (target is Hoverable h) Console.WriteLine("[Host] Hover: " + h.GetHoverText().Replace("\n", " | "));
            ((Interactable)target).Interact(player, false, false);
        });
        Add("remove", "[PREFAB]", a =>
        {
            var player = Player.m_localPlayer;
            var piece = UnityEngine.Object.FindObjectsOfType<Piece>()
                .Where(p => p.gameObject.activeInHierarchy && p.GetComponent<ZNetView>() != null && p.GetComponent<ZNetView>().IsValid()
                            && (a.Length == 0 || Utils.GetPrefabName(p.gameObject) == a[0]))
                .OrderBy(p => Vector3.Distance(p.transform.position, player.transform.position)).FirstOrDefault();
            if (piece == null) { Console.WriteLine("[Host] No piece to remove"); return; }
            Console.WriteLine("[Host] Removed " + Utils.GetPrefabName(piece.gameObject) + " " + piece.GetComponent<ZNetView>().GetZDO().m_uid);
            piece.GetComponent<ZNetView>().Destroy();
        });
    }
}
