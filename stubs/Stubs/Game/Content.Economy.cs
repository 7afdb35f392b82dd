// Stand-in for the game's base prefabs Economy clones and prices its tool with: the Hammer tool, a sign, a chest
// (with its storage), the Coins currency and the Wood and FineWood materials (the workbench is Protection's).
using System.Linq;
using UnityEngine;

public static partial class GameContent
{
    private static void BuildEconomy()
    {
        EconomyItem("Hammer", "$item_hammer", 1);
        EconomyItem("Coins", "$item_coins", 999);
        EconomyItem("Wood", "$item_wood", 50);
        EconomyItem("FineWood", "$item_finewood", 50);
        Prefabs.Add(MakePrefab("sign", typeof(ZNetView), typeof(Piece)));
        Prefabs.Add(MakePrefab("piece_chest", typeof(ZNetView), typeof(Piece), typeof(Container)));

        // An item prefab with its display name and stack size; a name already made is reused.
        static void EconomyItem(string name, string displayName, int maxStack)
        {
            var go = Items.FirstOrDefault(i => i.name == name);
            if (go == null) Items.Add(go = MakePrefab(name, typeof(ZNetView), typeof(ItemDrop)));
            var shared = go.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = displayName;
            shared.m_maxStackSize = maxStack;
        }
    }
}
