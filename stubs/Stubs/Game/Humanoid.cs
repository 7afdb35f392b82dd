// Stand-in for the game's character tuning: the weapons a humanoid carries (unarmed, default and random items),
// the stamina a jump costs and the stamina blocking drains.
using UnityEngine;

public partial class Character
{
    public float m_jumpStaminaUsage = 10f;
}

public partial class Humanoid
{
    public ItemDrop m_unarmedWeapon;
    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public float m_blockStaminaDrain = 10f;
    public float m_perfectBlockStaminaDrain = 5f;
}
