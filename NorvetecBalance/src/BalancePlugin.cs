using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace Norvetec.Balance
{
    // Norvetec.Balance - gameplay data retune.
    //
    //   * Prefab/ItemData/recipe tweaks at runtime - no Harmony patches needed.
    //   * Applied on the first Update() after both ZNetScene and ObjectDB are non-null.
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class BalancePlugin : BaseUnityPlugin
    {
        /// <summary>
        /// BepInEx keys the config file (&lt;guid&gt;.cfg) and plugin dependencies on this GUID.
        /// Changing it starts a fresh config with defaults and breaks anything that depends on it.
        /// </summary>
        public const string PluginGuid = "com.norvetec.balance";
        public const string PluginName = "Norvetec.Balance";
        public const string PluginVersion = "0.2.2";

        // Config categories.
        public const string Category = "Balance";

        private static ManualLogSource _log;
        /// <summary>
        /// Per instance. Retuning happens once for the life of this plugin object.
        /// </summary>
        private bool _applied;

        // --- Swamp damage pass -----------------------------------------------------------
        // Numbers are exposed via the .cfg below for tuning without recompile.
        private ConfigEntry<float> _draugrAxeSlash;
        private ConfigEntry<float> _draugrBowPierce;
        private ConfigEntry<float> _wraithSlash;
        private ConfigEntry<float> _skeletonSwampsMeleeSlash;
        private ConfigEntry<float> _skeletonSwampsBowPierce;
        private ConfigEntry<float> _blobPoison;
        private ConfigEntry<float> _blobElitePoison;
        private ConfigEntry<float> _bonemassPunchBlunt;
        private ConfigEntry<float> _bonemassPunchPoison;
        private ConfigEntry<float> _bonemassAoePoison;

        // Resource Yield: a flat multiplier on every wood/stone/ore drop table's item count
        // (trees, rocks, ore veins).
        private ConfigEntry<float> _resourceYieldMultiplier;

        // Early-Game Crafting: a scale factor on existing Piece.m_resources /
        // Recipe.m_resources -> Requirement.m_amount values. Only a piece/recipe whose every
        // single required resource is an early-game material (catalogued in
        // EarlyGameResources below) has its cost reduced; a recipe needing any other
        // material is left at its vanilla cost entirely - no partial discount.
        private ConfigEntry<float> _earlyBuildCostMultiplier;

        // CarryWeight: FLAT bonus, NOT a multiplier - mirrors how vanilla's own
        // food/status-effect systems apply carry weight (SE_Stats.m_addMaxCarryWeight).
        private ConfigEntry<float> _carryWeightBonus;
        // StaminaDrain: a single multiplier applied to the player's drain rates - run, sneak,
        // jump, block (both tiers), swim, grapple, dodge - and to weapon attack stamina.
        // Regen rates (m_staminaRegen*) are deliberately untouched.
        private ConfigEntry<float> _staminaDrainMultiplier;
        // AllowEarlyMetalPortals: true = the items in EarlyMetalPortalItems below become
        // teleportable; false = the vanilla portal restriction is kept. Silver
        // (SilverOre/Silver) is never in this list.
        private ConfigEntry<bool> _allowEarlyMetalPortals;
        // SailSpeed: a single multiplier on every Ship's m_force/m_sailForceFactor/
        // m_backwardForce/m_rudderSpeed.
        private ConfigEntry<float> _sailSpeedMultiplier;
        // FoodBuffs: a single multiplier on every Consumable item's food/foodStamina/
        // foodEitr/foodRegen.
        private ConfigEntry<float> _foodBuffMultiplier;

        private void Awake()
        {
            _log = Logger;

            // Each upper bound is 1.5x the vanilla value in its description: 48 gives 72, 60 gives
            // 90, 115 gives 172.5 (rounded to 173), and 130 gives 195.
            _draugrAxeSlash = Config.Bind(Category, "DraugrAxeSlashDamage", 32f,
                new ConfigDescription("Draugr melee axe slash damage. Vanilla: 48.",
                    new AcceptableValueRange<float>(0f, 72f)));
            _draugrBowPierce = Config.Bind(Category, "DraugrBowPierceDamage", 30f,
                new ConfigDescription("Draugr bow pierce damage. Vanilla: 48.",
                    new AcceptableValueRange<float>(0f, 72f)));
            _wraithSlash = Config.Bind(Category, "WraithSlashDamage", 38f,
                new ConfigDescription("Wraith melee slash damage. Vanilla: 60.",
                    new AcceptableValueRange<float>(0f, 90f)));
            _skeletonSwampsMeleeSlash = Config.Bind(Category, "SkeletonSwampsMeleeSlashDamage", 28f,
                new ConfigDescription("Swamp Skeleton sword slash damage. Vanilla: 48.",
                    new AcceptableValueRange<float>(0f, 72f)));
            _skeletonSwampsBowPierce = Config.Bind(Category, "SkeletonSwampsBowPierceDamage", 30f,
                new ConfigDescription("Swamp Skeleton bow pierce damage. Vanilla: 55.",
                    new AcceptableValueRange<float>(0f, 83f)));
            _blobPoison = Config.Bind(Category, "BlobPoisonDamage", 55f,
                new ConfigDescription("Blob poison AOE damage. Vanilla: 90.",
                    new AcceptableValueRange<float>(0f, 135f)));
            _blobElitePoison = Config.Bind(Category, "BlobElitePoisonDamage", 75f,
                new ConfigDescription("Blob Elite (Oozer) poison AOE damage. Vanilla: 115.",
                    new AcceptableValueRange<float>(0f, 173f)));
            _bonemassPunchBlunt = Config.Bind(Category, "BonemassPunchBluntDamage", 50f,
                new ConfigDescription("Bonemass punch blunt component. Vanilla: 80.",
                    new AcceptableValueRange<float>(0f, 120f)));
            _bonemassPunchPoison = Config.Bind(Category, "BonemassPunchPoisonDamage", 30f,
                new ConfigDescription("Bonemass punch poison component. Vanilla: 50.",
                    new AcceptableValueRange<float>(0f, 75f)));
            _bonemassAoePoison = Config.Bind(Category, "BonemassAoePoisonDamage", 85f,
                new ConfigDescription("Bonemass poison AOE damage. Vanilla: 130.",
                    new AcceptableValueRange<float>(0f, 195f)));

            // 0 is allowed, but ScaleDropTable floors each min at 1, so a zero multiplier gives
            // every table min 1 / max 1 rather than no drops.
            _resourceYieldMultiplier = Config.Bind(Category, "ResourceYieldMultiplier", 1.35f,
                new ConfigDescription(
                    "Multiplier on every wood/stone/ore drop table's item count (trees, rocks, ore veins). 1.0 = vanilla.",
                    new AcceptableValueRange<float>(0f, 3f)));
            // At 0, every qualifying cost drops to 1 because of the floor in
            // ScaleRequirementsIfAllEarly. Values above 1.0 raise early costs instead.
            _earlyBuildCostMultiplier = Config.Bind(Category, "EarlyBuildCostMultiplier", 0.8f,
                new ConfigDescription(
                    "Multiplier on build/craft resource costs, applied only where every required resource is an early-game material (see EarlyGameResources in source). 1.0 = vanilla.",
                    new AcceptableValueRange<float>(0f, 2f)));
            // Added once to the prefab value: with the default 50, a base of 300 becomes 350.
            _carryWeightBonus = Config.Bind(Category, "CarryWeightBonus", 50f,
                new ConfigDescription(
                    "Flat bonus added to Player.m_maxCarryWeight - additive, matching how vanilla's own food/status-effect carry bonuses work (SE_Stats.m_addMaxCarryWeight), not a multiplier.",
                    new AcceptableValueRange<float>(0f, 500f)));
            // The 0.1 floor keeps every drain rate and weapon attack cost above zero.
            _staminaDrainMultiplier = Config.Bind(Category, "StaminaDrainMultiplier", 0.75f,
                new ConfigDescription(
                    "Multiplier on run/sneak/dodge/jump/swim/grapple stamina drain rates. Regen is untouched. 1.0 = vanilla.",
                    new AcceptableValueRange<float>(0.1f, 2f)));
            // No value range, since the entry is a plain bool.
            _allowEarlyMetalPortals = Config.Bind(Category, "AllowEarlyMetalPortals", true,
                "If true, Copper/Tin/Iron ore and bars become teleportable (vanilla restricts them). Silver and beyond are untouched.");
            _sailSpeedMultiplier = Config.Bind(Category, "SailSpeedMultiplier", 1.2f,
                new ConfigDescription(
                    "Multiplier on every ship's sail/rudder force. 1.0 = vanilla.",
                    new AcceptableValueRange<float>(0.1f, 3f)));
            _foodBuffMultiplier = Config.Bind(Category, "FoodBuffMultiplier", 1.15f,
                new ConfigDescription(
                    "Multiplier on food health/stamina/eitr/regen values for every Consumable item with a food-like effect. 1.0 = vanilla.",
                    new AcceptableValueRange<float>(0.1f, 3f)));

            _log.LogInfo("[Balance] Loaded. Will apply once ZNetScene/ObjectDB are populated.");
        }

        // Wait for ZNetScene + ObjectDB. First non-null tick only - we do not re-apply
        // mid-session.
        private void Update()
        {
            // Config values are read once, when the steps run. Edits made later in the session
            // have no effect until the next launch.
            if (_applied) return;
            // ZNetScene supplies the prefabs and the Player prefab. ObjectDB supplies recipes and
            // items, and several steps read both.
            if (ZNetScene.instance == null || ObjectDB.instance == null) return;
            // ZNetScene.instance can exist before its prefab list is filled. Applying then would
            // find nothing and still set _applied, and nothing would ever be retuned this session.
            if (ZNetScene.instance.m_prefabs == null || ZNetScene.instance.m_prefabs.Count == 0) return;

            // The flag is set before any step runs, so a step that throws is not retried on the
            // next frame. Most steps multiply in place, and a second pass would compound them: a
            // sail force of 100 at 1.2 would become 120 and then 144.
            _applied = true;
            // Each step is wrapped independently: a throw in one must not take out the
            // steps that don't depend on it.
            RunStep("ApplySwampDamage", ApplySwampDamage);
            RunStep("ApplyResourceYield", ApplyResourceYield);
            RunStep("ApplyBuildCosts", ApplyBuildCosts);
            RunStep("ApplyCarryWeight", ApplyCarryWeight);
            RunStep("ApplyStaminaDrain", ApplyStaminaDrain);
            RunStep("ApplyPortalRestriction", ApplyPortalRestriction);
            RunStep("ApplySailSpeed", ApplySailSpeed);
            RunStep("ApplyFoodBuffs", ApplyFoodBuffs);
        }

        // Local failure boundary per step; the error is logged and the remaining steps run.
        private void RunStep(string name, Action step)
        {
            try
            {
                step();
            }
            catch (Exception e)
            {
                _log.LogError("[Balance] " + name + " failed - other Balance steps still ran: " + e);
            }
        }

        // ---------------------------------------------------------------- Swamp-damage decap

        private void ApplySwampDamage()
        {
            int applied = 0;
            applied += SetDamage("draugr_axe", slash: _draugrAxeSlash.Value);
            applied += SetDamage("draugr_bow", pierce: _draugrBowPierce.Value);
            applied += SetDamage("wraith_melee", slash: _wraithSlash.Value);
            applied += SetDamage("skeleton_sword_swamps", slash: _skeletonSwampsMeleeSlash.Value);
            applied += SetDamage("skeleton_bow_swamps", pierce: _skeletonSwampsBowPierce.Value);
            applied += SetDamage("blob_attack_aoe", poison: _blobPoison.Value);
            applied += SetDamage("blobelite_attack_aoe", poison: _blobElitePoison.Value);
            applied += SetDamage("bonemass_attack_punch", blunt: _bonemassPunchBlunt.Value, poison: _bonemassPunchPoison.Value);
            applied += SetDamage("bonemass_attack_aoe", poison: _bonemassAoePoison.Value);

            // The denominator is a fixed constant, not the number of SetDamage calls, so it only
            // stays right while the two are kept in step.
            _log.LogInfo("[Balance] Swamp damage retuned on " + applied + "/" + SwampKnownCount + " target prefabs.");
        }

        // Count for the completion log - keep in sync with the SetDamage calls
        // in ApplySwampDamage above.
        private const int SwampKnownCount = 9;

        // Returns 1 if the prefab was found and has ItemDrop/SharedData, 0 otherwise.
        // Caller sums for the final count.
        private int SetDamage(string prefabName, float? blunt = null, float? slash = null, float? pierce = null, float? poison = null)
        {
            // Only the first prefab with this exact name is changed. The Humanoid search runs only
            // when no top-level prefab matches.
            var prefab = ZNetScene.instance.m_prefabs.FirstOrDefault(p => p != null && p.name == prefabName)
                         ?? FindDefaultItemByName(prefabName);
            if (prefab == null)
            {
                _log.LogWarning("[Balance] Prefab '" + prefabName + "' not found - game may have renamed it (R-008). Skipped.");
                return 0;
            }

            var itemDrop = prefab.GetComponent<ItemDrop>();
            if (itemDrop == null || itemDrop.m_itemData == null || itemDrop.m_itemData.m_shared == null)
            {
                _log.LogWarning("[Balance] Prefab '" + prefabName + "' has no ItemDrop/SharedData. Skipped.");
                return 0;
            }

            // m_damages is a struct: modify a copy and write it back.
            var damages = itemDrop.m_itemData.m_shared.m_damages;
            // Damage types left null keep their current value. The given ones are set to absolute
            // numbers, not multiplied, so repeating this call gives the same result.
            if (blunt.HasValue) damages.m_blunt = blunt.Value;
            if (slash.HasValue) damages.m_slash = slash.Value;
            if (pierce.HasValue) damages.m_pierce = pierce.Value;
            if (poison.HasValue) damages.m_poison = poison.Value;

            itemDrop.m_itemData.m_shared.m_damages = damages;
            return 1;
        }

        // Fallback for default-equipped enemies whose weapon prefab lives on Humanoid, not on
        // an ItemDrop child of the character root.
        private static GameObject FindDefaultItemByName(string name)
        {
            // Returns the first match across all Humanoid prefabs. For each one, it checks the
            // unarmed weapon, then the default items, then the random weapons.
            foreach (var p in ZNetScene.instance.m_prefabs)
            {
                if (p == null) continue;
                var humanoid = p.GetComponent<Humanoid>();
                if (humanoid == null) continue;

                if (humanoid.m_unarmedWeapon != null && humanoid.m_unarmedWeapon.gameObject.name == name)
                    return humanoid.m_unarmedWeapon.gameObject;

                if (humanoid.m_defaultItems != null)
                {
                    var hit = humanoid.m_defaultItems.FirstOrDefault(i => i != null && i.name == name);
                    // Matched on the item GameObject's own name, not the Humanoid's.
                    if (hit != null) return hit;
                }

                if (humanoid.m_randomWeapon != null)
                {
                    var hitR = humanoid.m_randomWeapon.FirstOrDefault(i => i != null && i.name == name);
                    if (hitR != null) return hitR;
                }
            }
            return null;
        }

        // ---------------------------------------------------------------- resource yield

        // Scales the count out of every tree-log drop (m_dropWhenDestroyed), every
        // destructible-rock drop (m_dropItems) and every ore-vein drop (same field) in the
        // loaded prefab set. Prefabs are deduplicated by name so each is scaled once.
        private void ApplyResourceYield()
        {
            float mult = _resourceYieldMultiplier.Value;
            int scaled = 0;
            var seen = new HashSet<string>();

            foreach (var p in ZNetScene.instance.m_prefabs)
            {
                // Only the first prefab with a given name is examined. A later prefab sharing that
                // name is skipped even if it is a different object.
                if (p == null || !seen.Add(p.name)) continue; // dedupe by prefab name

                var treeLog = p.GetComponent<TreeLog>();
                if (treeLog != null && treeLog.m_dropWhenDestroyed != null)
                {
                    ScaleDropTable(treeLog.m_dropWhenDestroyed, mult);
                    scaled++;
                    // Each prefab is scaled through at most one component. TreeLog wins over
                    // MineRock5, which wins over MineRock, so no table is scaled twice.
                    continue;
                }

                var rock = p.GetComponent<MineRock5>();
                if (rock != null && rock.m_dropItems != null)
                {
                    ScaleDropTable(rock.m_dropItems, mult);
                    scaled++;
                    continue;
                }

                var mineRock = p.GetComponent<MineRock>();
                if (mineRock != null && mineRock.m_dropItems != null)
                {
                    ScaleDropTable(mineRock.m_dropItems, mult);
                    scaled++;
                }
            }

            _log.LogInfo("[Balance] Resource yield scaled x" + mult + " on " + scaled + " wood/stone/ore prefabs.");
        }

        private static void ScaleDropTable(DropTable table, float multiplier)
        {
            // Rounded to the nearest integer, floored at 1 so a multiplier below 1.0 cannot
            // round a drop line down to zero; max never falls below min.
            table.m_dropMin = Mathf.Max(1, Mathf.RoundToInt(table.m_dropMin * multiplier));
            // Max is clamped to the new min, so a table can never end with max below min.
            table.m_dropMax = Mathf.Max(table.m_dropMin, Mathf.RoundToInt(table.m_dropMax * multiplier));
        }

        // ---------------------------------------------------------------- early-game crafting

        // Scales every Piece.m_resources / Recipe.m_resources requirement list whose named
        // resources are all within EarlyGameResources - whole-recipe only (a recipe that
        // needs even one other material keeps its vanilla cost). Resources are matched by
        // their prefab name.
        private void ApplyBuildCosts()
        {
            float mult = _earlyBuildCostMultiplier.Value;
            int pieces = 0;
            int recipes = 0;

            var seen = new HashSet<string>();
            foreach (var p in ZNetScene.instance.m_prefabs)
            {
                // A piece prefab is scaled once even if its name appears more than once in the
                // list.
                if (p == null || !seen.Add(p.name)) continue;
                var piece = p.GetComponent<Piece>();
                if (piece == null || piece.m_resources == null) continue;

                if (ScaleRequirementsIfAllEarly(piece.m_resources, mult))
                    pieces++;
            }

            // Recipes are scaled by the same whole-list rule as pieces. Counts for the two are
            // kept separately for the log.
            if (ObjectDB.instance.m_recipes != null)
            {
                foreach (var recipe in ObjectDB.instance.m_recipes)
                {
                    if (recipe == null || recipe.m_resources == null) continue;
                    if (ScaleRequirementsIfAllEarly(recipe.m_resources, mult))
                        recipes++;
                }
            }

            _log.LogInfo("[Balance] Early-material build/craft costs scaled x" + mult + " on " + pieces + " pieces and " + recipes + " recipes (others left at vanilla cost).");
        }

        // All-or-nothing: scales every requirement's m_amount (and m_amountPerLevel, when
        // set) only if EVERY named resource in the list is in EarlyGameResources. Returns
        // whether the caller should count this as a scaled build/recipe.
        private static bool ScaleRequirementsIfAllEarly(Piece.Requirement[] resources, float multiplier)
        {
            foreach (var req in resources)
            {
                // A null entry or null m_resItem disqualifies the whole list, and nothing is
                // scaled. An empty array passes both loops untouched and is still counted as
                // scaled.
                if (req == null || req.m_resItem == null) return false;
                // EarlyGameResources ignores case, so a prefab name differing only in letter case
                // still qualifies.
                if (!EarlyGameResources.Contains(req.m_resItem.gameObject.name)) return false;
            }

            foreach (var req in resources)
            {
                // Rounded, then floored at 1. At 0.8, an amount of 10 becomes 8 and 3 becomes 2
                // (2.4). An amount of 1 gives 0.8, which rounds to 1, and the floor keeps it at 1.
                // Any amount of 0 comes out as 1.
                req.m_amount = Mathf.Max(1, Mathf.RoundToInt(req.m_amount * multiplier));
                // Only positive per-level costs are scaled, so a requirement with no upgrade cost
                // never gains one.
                if (req.m_amountPerLevel > 0)
                    req.m_amountPerLevel = Mathf.Max(1, Mathf.RoundToInt(req.m_amountPerLevel * multiplier));
            }
            return true;
        }

        // ---------------------------------------------------------------- carry weight

        // Flat addition to the Player prefab's m_maxCarryWeight, NOT a multiplier - see the
        // config comment above.
        private void ApplyCarryWeight()
        {
            // Carry weight and stamina each look up the Player prefab on their own, so a failure
            // in one step leaves the other unaffected.
            var playerPrefab = ZNetScene.instance.m_prefabs.FirstOrDefault(p => p != null && p.name == "Player");
            var player = playerPrefab != null ? playerPrefab.GetComponent<Player>() : null;
            if (player == null)
            {
                _log.LogWarning("[Balance] Player prefab not found - carry weight unchanged.");
                return;
            }

            float before = player.m_maxCarryWeight;
            // Additive, so the result does not depend on the prefab's base value: any base plus 50
            // is base + 50.
            player.m_maxCarryWeight = before + _carryWeightBonus.Value;
            _log.LogInfo("[Balance] Carry weight: " + before + " -> " + player.m_maxCarryWeight);
        }

        // ---------------------------------------------------------------- stamina

        // Player stamina DRAIN rates: run, sneak, dodge, jump, block (both tiers), swim,
        // grapple. Regen rates (m_staminaRegen/m_staminaRegenDelay) are deliberately NOT
        // scaled.
        private void ApplyStaminaDrain()
        {
            var playerPrefab = ZNetScene.instance.m_prefabs.FirstOrDefault(p => p != null && p.name == "Player");
            var player = playerPrefab != null ? playerPrefab.GetComponent<Player>() : null;
            if (player == null)
            {
                _log.LogWarning("[Balance] Player prefab not found - stamina drain unchanged.");
                // Returning here also skips ApplyWeaponStaminaDrain, so weapon attack costs stay
                // unscaled whenever the Player prefab is missing.
                return;
            }

            float mult = _staminaDrainMultiplier.Value;
            // Drain fields are multiplied in place. At 0.75, a drain of 10 becomes 7.5.
            player.m_runStaminaDrain *= mult;
            player.m_sneakStaminaDrain *= mult;
            player.m_dodgeStaminaUsage *= mult;
            // The swim drain is a skill-interpolated min/max pair - scaling both ends keeps
            // the skill curve shape intact.
            player.m_swimStaminaDrainMinSkill *= mult;
            player.m_swimStaminaDrainMaxSkill *= mult;
            player.m_grapplingStaminaDrain *= mult;
            // m_jumpStaminaUsage lives on the Character base, the block drains on Humanoid.
            player.m_jumpStaminaUsage *= mult;
            player.m_blockStaminaDrain *= mult;
            player.m_perfectBlockStaminaDrain *= mult;

            _log.LogInfo("[Balance] Stamina drain scaled x" + mult + " (run/sneak/dodge/swim/grapple/jump/block). Regen unchanged.");

            // m_attackStamina is a per-WEAPON cost, distinct from the Player drain rates
            // handled above.
            ApplyWeaponStaminaDrain(mult);
        }

        private void ApplyWeaponStaminaDrain(float multiplier)
        {
            // A null item list ends the step without a log line.
            if (ObjectDB.instance.m_items == null) return;

            int scaled = 0;
            var seen = new HashSet<string>();
            foreach (var p in ObjectDB.instance.m_items)
            {
                // Deduplicated by name, like the prefab passes, so an item listed twice is scaled
                // once.
                if (p == null || !seen.Add(p.name)) continue;

                var drop = p.GetComponent<ItemDrop>();
                if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) continue;

                var shared = drop.m_itemData.m_shared;
                // Only the listed weapon and tool types count. Shields and other item types keep
                // their attack stamina.
                if (!WeaponItemTypes.Contains(shared.m_itemType)) continue;

                bool any = false;
                if (shared.m_attack != null)
                {
                    shared.m_attack.m_attackStamina *= multiplier;
                    any = true;
                }
                if (shared.m_secondaryAttack != null)
                {
                    shared.m_secondaryAttack.m_attackStamina *= multiplier;
                    any = true;
                }

                // Weapons with neither attack set are not counted, even though they passed the
                // type check.
                if (any) scaled++;
            }

            _log.LogInfo("[Balance] Weapon attack stamina cost scaled x" + multiplier + " on " + scaled + " weapon(s).");
        }

        // ---------------------------------------------------------------- portals

        // Sets m_teleportable to true on every item in EarlyMetalPortalItems when
        // AllowEarlyMetalPortals is on; otherwise leaves the vanilla restriction in place.
        // Silver and everything above it is not in the list.
        private void ApplyPortalRestriction()
        {
            if (!_allowEarlyMetalPortals.Value)
            {
                _log.LogInfo("[Balance] AllowEarlyMetalPortals is off - vanilla portal restriction kept.");
                return;
            }

            int found = 0;
            for (int i = 0; i < EarlyMetalPortalItems.Length; i++)
            {
                string name = EarlyMetalPortalItems[i];
                // Looked up in ZNetScene's prefabs, not ObjectDB. A name missing from the prefab
                // list is logged and skipped.
                var p = ZNetScene.instance.m_prefabs.FirstOrDefault(x => x != null && x.name == name);
                var drop = p != null ? p.GetComponent<ItemDrop>() : null;
                if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
                {
                    _log.LogWarning("[Balance] Portal-restricted item '" + name + "' not found. Skipped.");
                    continue;
                }

                // Only ever sets true. With the option off, nothing is touched, and turning it off
                // mid-session does not undo this until the next launch.
                drop.m_itemData.m_shared.m_teleportable = true;
                found++;
            }

            _log.LogInfo("[Balance] Early metal ore/bars made teleportable on " + found + "/" + EarlyMetalPortalItems.Length + " items (Silver+ still restricted).");
        }

        // ---------------------------------------------------------------- sailing

        // Every Ship prefab's four speed-relevant public force fields (m_force,
        // m_sailForceFactor, m_backwardForce, m_rudderSpeed), scaled by a single multiplier.
        private void ApplySailSpeed()
        {
            float mult = _sailSpeedMultiplier.Value;
            int scaled = 0;
            var seen = new HashSet<string>();

            foreach (var p in ZNetScene.instance.m_prefabs)
            {
                if (p == null || !seen.Add(p.name)) continue;

                var ship = p.GetComponent<Ship>();
                if (ship == null) continue;

                // Captured before scaling so the log shows the change, for example 100 -> 120 at
                // 1.2.
                float before = ship.m_force;
                ship.m_force *= mult;
                ship.m_sailForceFactor *= mult;
                ship.m_backwardForce *= mult;
                ship.m_rudderSpeed *= mult;
                scaled++;

                _log.LogInfo("[Balance] Ship '" + p.name + "' sail force: " + before + " -> " + ship.m_force);
            }

            _log.LogInfo("[Balance] Sail speed scaled x" + mult + " on " + scaled + " ship prefab(s).");
        }

        // ---------------------------------------------------------------- food

        // Every Consumable-type item's food/foodStamina/foodEitr/foodRegen, scaled
        // together by one multiplier. Matched by both itemType == Consumable and a
        // positive food/foodStamina/foodEitr field - a consumable with none of those (a
        // status-only item) is left alone.
        private void ApplyFoodBuffs()
        {
            if (ObjectDB.instance.m_items == null) return;

            float mult = _foodBuffMultiplier.Value;
            int scaled = 0;
            var seen = new HashSet<string>();

            foreach (var p in ObjectDB.instance.m_items)
            {
                if (p == null || !seen.Add(p.name)) continue;
                var drop = p.GetComponent<ItemDrop>();
                if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) continue;

                var shared = drop.m_itemData.m_shared;
                // Only Consumable items are considered, whatever food values other types may
                // carry.
                if (shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable) continue;
                // m_foodRegen is not part of this test. An item with only regen is skipped, while
                // a qualifying item has its regen scaled too.
                if (shared.m_food <= 0f && shared.m_foodStamina <= 0f && shared.m_foodEitr <= 0f) continue;

                shared.m_food *= mult;
                shared.m_foodStamina *= mult;
                shared.m_foodEitr *= mult;
                shared.m_foodRegen *= mult;
                scaled++;
            }

            _log.LogInfo("[Balance] Food buffs scaled x" + mult + " on " + scaled + " consumable(s).");
        }

        // ---------------------------------------------------------------- shared collections

        // Early ore/bar items made teleportable by ApplyPortalRestriction. Silver
        // (SilverOre/Silver) is intentionally NOT in this list.
        private static readonly string[] EarlyMetalPortalItems = new string[]
        {
            "CopperOre", "TinOre", "IronOre",
            "Copper", "Tin",
            "IronScrap", "Bronze", "Iron",
        };

        // The early-game materials a build/recipe must draw from in FULL to qualify for
        // the EarlyBuildCostMultiplier discount.
        private static readonly HashSet<string> EarlyGameResources = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Wood", "RoundLog", "FineWood", "CoreWood", "Stone", "Flint",
            "LeatherScraps", "DeerHide", "TrollHide", "Resin", "Feathers",
            "Dandelion", "Thistle", "Honey", "RawMeat",
            "Bronze",
            "Tin", "TinOre", "Copper", "CopperOre", "Iron", "IronOre", "IronScrap", "Chain", "Ooze", "Bloodbag",
            "ElderBark", "Guck", "Coal", "SurtlingCore", "BoneFragments", "Entrails", "NeckTail",
            "GreydwarfEye", "Wishbone",
            "AncientSeed", "HardAntler", "BeechSeeds", "BirchSeeds", "FirCone", "PineCone"
        };

        // Item types whose m_attack/m_secondaryAttack stamina cost ApplyWeaponStaminaDrain
        // scales.
        private static readonly HashSet<ItemDrop.ItemData.ItemType> WeaponItemTypes = new HashSet<ItemDrop.ItemData.ItemType>
        {
            ItemDrop.ItemData.ItemType.OneHandedWeapon, ItemDrop.ItemData.ItemType.TwoHandedWeapon,
            ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft, ItemDrop.ItemData.ItemType.Bow, ItemDrop.ItemData.ItemType.Tool,
        };
    }
}
