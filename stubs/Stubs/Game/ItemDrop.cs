// Stand-in for the game's item component: ItemDrop on an item prefab holds its ItemData, whose SharedData (type,
// damages, attacks, portal rule, food values) is shared by every copy of the item; HitData.DamageTypes and Attack
// are the damage and attack records SharedData holds.
using UnityEngine;

public partial class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public partial class ItemData
    {
        public SharedData m_shared = new SharedData();

        public enum ItemType { None, Material, Consumable, OneHandedWeapon, TwoHandedWeapon, TwoHandedWeaponLeft, Bow, Shield, Tool }

        public partial class SharedData
        {
            public ItemType m_itemType = ItemType.Material;
            public HitData.DamageTypes m_damages;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public bool m_teleportable = true;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodRegen;
        }
    }
}

public partial class HitData
{
    public partial struct DamageTypes
    {
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_poison;
    }
}

public partial class Attack
{
    public float m_attackStamina;
}

// The item's name and stack (inventories count and stack items by these), and the piece table of a building tool.
// ItemData and SharedData are serialized data, so a copied prefab gets its own.
public partial class ItemDrop
{
    [System.Serializable]
    public partial class ItemData
    {
        public int m_stack = 1;

        [System.Serializable]
        public partial class SharedData
        {
            public string m_name = string.Empty;
            public int m_maxStackSize = 1;
            public PieceTable m_buildPieces;
        }
    }
}
