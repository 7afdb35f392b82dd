// Stand-in for the game's world content that Balance retunes: monster attacks (some only carried by their monster),
// a tree log and rocks with drop tables, materials and metals, a weapon, a food, a piece and recipes with costs,
// and ships, each with a plain starting value.
using System;
using System.Linq;
using UnityEngine;

public static partial class GameContent
{
    private static void BuildBalance()
    {
        Prefabs.Add(MonsterAttack("draugr_axe", slash: 48f));
        Prefabs.Add(MonsterAttack("draugr_bow", pierce: 48f));
        Prefabs.Add(MonsterAttack("wraith_melee", slash: 60f));
        Prefabs.Add(MonsterAttack("skeleton_sword_swamps", slash: 48f));
        Prefabs.Add(MonsterAttack("skeleton_bow_swamps", pierce: 55f));
        Prefabs.Add(With<Humanoid>(MakePrefab("Blob", typeof(ZNetView), typeof(Humanoid)),
            h => h.m_unarmedWeapon = MonsterAttack("blob_attack_aoe", poison: 90f).GetComponent<ItemDrop>()));
        Prefabs.Add(With<Humanoid>(MakePrefab("BlobElite", typeof(ZNetView), typeof(Humanoid)),
            h => h.m_randomWeapon = new[] { MonsterAttack("blobelite_attack_aoe", poison: 115f) }));
        Prefabs.Add(With<Humanoid>(MakePrefab("Bonemass", typeof(ZNetView), typeof(Humanoid)),
            h => h.m_defaultItems = new[] { MonsterAttack("bonemass_attack_punch", blunt: 80f, poison: 50f), MonsterAttack("bonemass_attack_aoe", poison: 130f) }));

        Prefabs.Add(With<TreeLog>(MakePrefab("Beech_log", typeof(ZNetView), typeof(TreeLog)),
            t => t.m_dropWhenDestroyed = new DropTable { m_dropMin = 2, m_dropMax = 4 }));
        Prefabs.Add(With<MineRock5>(MakePrefab("rock_copper", typeof(ZNetView), typeof(MineRock5)),
            r => r.m_dropItems = new DropTable { m_dropMin = 2, m_dropMax = 4 }));
        Prefabs.Add(With<MineRock>(MakePrefab("rock_tin", typeof(ZNetView), typeof(MineRock)),
            r => r.m_dropItems = new DropTable { m_dropMin = 1, m_dropMax = 3 }));

        foreach (var name in new[] { "Wood", "Stone", "Coal" }) Item(name, ItemDrop.ItemData.ItemType.Material, s => { });
        foreach (var name in new[] { "CopperOre", "TinOre", "IronOre", "IronScrap", "Copper", "Tin", "Bronze", "Iron", "SilverOre", "Silver" })
            Item(name, ItemDrop.ItemData.ItemType.Material, s => s.m_teleportable = false);
        Item("Club", ItemDrop.ItemData.ItemType.OneHandedWeapon, s => { s.m_attack.m_attackStamina = 6f; s.m_secondaryAttack.m_attackStamina = 12f; });
        Item("CookedMeat", ItemDrop.ItemData.ItemType.Consumable, s => { s.m_food = 30f; s.m_foodStamina = 10f; s.m_foodRegen = 2f; });

        Prefabs.Add(With<Piece>(MakePrefab("forge", typeof(ZNetView), typeof(Piece)),
            p => p.m_resources = new[] { Req("Stone", 4), Req("Coal", 4), Req("Wood", 10), Req("Copper", 6) }));
        Recipes.Add(MakeRecipe("Recipe_Club", Req("Wood", 6, 3)));
        Recipes.Add(MakeRecipe("Recipe_SilverSword", Req("Silver", 4, 2), Req("Wood", 2)));

        Prefabs.Add(With<Ship>(MakePrefab("Karve", typeof(ZNetView), typeof(Ship)), s => s.m_force = 100f));
        Prefabs.Add(With<Ship>(MakePrefab("Longship", typeof(ZNetView), typeof(Ship)), s => s.m_force = 150f));

        // Local helpers, so other parts' content files can name theirs freely.
        static GameObject With<T>(GameObject go, Action<T> set) { set(go.GetComponent<T>()); return go; }

        static GameObject MonsterAttack(string name, float blunt = 0f, float slash = 0f, float pierce = 0f, float poison = 0f)
        {
            return With<ItemDrop>(MakePrefab(name, typeof(ItemDrop)), d => d.m_itemData.m_shared.m_damages =
                new HitData.DamageTypes { m_blunt = blunt, m_slash = slash, m_pierce = pierce, m_poison = poison });
        }

        // An item prefab (ZNetScene and ObjectDB both take it); a name already made is reused.
        static GameObject Item(string name, ItemDrop.ItemData.ItemType type, Action<ItemDrop.ItemData.SharedData> set)
        {
            var go = Items.FirstOrDefault(i => i.name == name);
            if (go != null) return go;
            Items.Add(go = With<ItemDrop>(MakePrefab(name, typeof(ZNetView), typeof(ItemDrop)), d => d.m_itemData.m_shared.m_itemType = type));
            set(go.GetComponent<ItemDrop>().m_itemData.m_shared);
            return go;
        }

        static Piece.Requirement Req(string item, int amount, int perLevel = 0)
        {
            return new Piece.Requirement { m_resItem = Items.First(i => i.name == item).GetComponent<ItemDrop>(), m_amount = amount, m_amountPerLevel = perLevel };
        }

        static Recipe MakeRecipe(string name, params Piece.Requirement[] resources)
        {
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = name;
            recipe.m_resources = resources;
            return recipe;
        }
    }
}
