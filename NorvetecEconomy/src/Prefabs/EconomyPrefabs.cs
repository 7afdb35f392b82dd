/*
 * Clones three base game prefabs named by config, renames and retags them, and inserts them into
 * the game's prefab registries and recipe list. The base prefabs are an item for the tool and two
 * pieces for the stall marker and the treasury. The ZNetScene.Awake hook clones the two pieces and
 * registers whatever clones exist. The ObjectDB.CopyOtherDB hook clones the tool, adds it to
 * m_items and registers it with the cached scene, so all three end up registered whichever hook
 * fires first. Both hooks then call TryWirePieceTable, and static fields carry the clones, cached
 * instances and one-shot flags between calls.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Norvetec.Economy.Prefabs
{
    /// <summary>
    /// Builds and registers the shop-placement prefabs the Economy plugin owns
    /// outright: the shop-setup tool, its market-stall marker and the treasury
    /// chest.
    ///
    /// Registration runs from ZNetScene.Awake and ObjectDB.CopyOtherDB postfixes.
    /// Prefabs are registered with or without a ZNetView, and they are also added
    /// to the named-prefab index through the private m_namedPrefabs field.
    ///
    /// The shop tool gets its own dedicated PieceTable. That table holds only the
    /// mod's pieces and is wired onto the cloned tool's shared.m_buildPieces. The
    /// clones never touch the shared "Hammer" PieceTable. They live under a
    /// persistent, never-activated container.
    /// </summary>
    internal static class EconomyPrefabs
    {
        /// <summary>
        /// The recipe name used by WireRecipe, RecipePresent and EnsureToolRecipeKnown is this name
        /// plus "_Recipe", and RegisterIntoZNetScene keys the clone by the hash of the clone's
        /// name, so changing this string changes both lookups.
        /// </summary>
        internal const string ClonedToolPrefabName = "NorvetecShopTool";
        internal const string ClonedMarkerPrefabName = "NorvetecMarketStallMarker";
        internal const string ClonedTreasuryPrefabName = "NorvetecTreasury";
        internal const string ShopToolDisplayName = "Shop Hammer";
        internal const string MarketStallDisplayName = "Market Stall";
        internal const string MarketStallDisplayDescription = "Marks your market stall location.";
        internal const string TreasuryDisplayName = "Treasury Chest";
        internal const string TreasuryDisplayDescription = "Guild treasury. Walk up and interact.";

        /// <summary>
        /// Looked up once by name through reflection; if it comes back null, RegisterIntoZNetScene
        /// skips only the named-index step and still fills the prefab lists.
        /// </summary>
        private static readonly FieldInfo NamedPrefabsField =
            AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
        /// <summary>
        /// Invoked after the tool is added to m_items; the null-conditional calls skip the refresh
        /// quietly when the method was not found.
        /// </summary>
        private static readonly MethodInfo UpdateRegistersMethod =
            AccessTools.Method(typeof(ObjectDB), "UpdateRegisters");
        /// <summary>
        /// The explicit parameter list makes only the overload taking a Piece match;
        /// TeachLocalShopContent treats a null result as a failure.
        /// </summary>
        private static readonly MethodInfo AddKnownPieceMethod =
            AccessTools.Method(typeof(Player), "AddKnownPiece",
                new System.Type[] { typeof(Piece) });
        private static readonly MethodInfo AddKnownRecipeMethod =
            AccessTools.Method(typeof(Player), "AddKnownRecipe",
                new System.Type[] { typeof(Recipe) });

        /// <summary>
        /// Clone results; each stays null when its base prefab was not found, and the matching
        /// attempt flag keeps it from being tried again for the rest of the process.
        /// </summary>
        private static GameObject _toolPrefab;
        private static GameObject _markerPrefab;
        private static GameObject _treasuryPrefab;
        /// <summary>
        /// Each attempt flag is set before the lookup, so a wrong config name is logged once and
        /// not retried when the hooks fire again.
        /// </summary>
        private static bool _toolCloneAttempted;
        private static bool _markerCloneAttempted;
        private static bool _treasuryCloneAttempted;
        /// <summary>
        /// _pieceTableWired is set before the ItemDrop check, so a tool without shared data is
        /// never retried; _recipeWired is set only after WireRecipe succeeds and is recomputed by
        /// RetryRecipeWire.
        /// </summary>
        private static bool _pieceTableWired;
        private static bool _recipeWired;
        /// <summary>
        /// Instances last seen by the hooks; RetryRecipeWire replaces them with the current
        /// singletons.
        /// </summary>
        private static ObjectDB _objectDb;
        private static ZNetScene _znetScene;
        private static Transform _prefabContainer;
        private static PieceTable _pieceTable;

        private static ManualLogSource Log => EconomyPlugin.Log;

        internal static void ApplyPatches()
        {
            // All three hooks are postfixes, so the game's own Awake, CopyOtherDB and SetPlaceMode
            // finish before the clones are added or the player is taught.
            var harmony = new Harmony("com.norvetec.economy.prefabs");
            harmony.Patch(
                original: AccessTools.Method(typeof(ZNetScene), nameof(ZNetScene.Awake)),
                postfix: new HarmonyMethod(typeof(EconomyPrefabs), nameof(ZNetScene_Awake_Postfix)));
            harmony.Patch(
                original: AccessTools.Method(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB)),
                postfix: new HarmonyMethod(typeof(EconomyPrefabs), nameof(ObjectDB_CopyOtherDB_Postfix)));
            harmony.Patch(
                original: AccessTools.Method(typeof(Player), nameof(Player.SetPlaceMode)),
                postfix: new HarmonyMethod(typeof(EconomyPrefabs), nameof(Player_SetPlaceMode_Postfix)));
        }

        // The teach pass runs again when the local player enters build mode with
        // the shop tool's own piece table. AddKnownPiece is idempotent, so repeated
        // calls cost nothing.
        private static void Player_SetPlaceMode_Postfix(Player __instance, PieceTable buildPieces)
        {
            try
            {
                // These filters let the teach pass run only when the local player switches to this
                // mod's table; other players and every other piece table are ignored.
                if (__instance == null || buildPieces == null) return;
                if (Player.m_localPlayer == null || __instance != Player.m_localPlayer) return;
                if (_pieceTable == null || buildPieces != _pieceTable) return;
                TeachLocalShopContent();
            }
            catch (System.Exception e)
            {
                Log?.LogWarning("[Economy] Place-mode teach pass failed: " + e.Message);
            }
        }

        // AddKnownPiece/AddKnownRecipe are the game's own client-side way of
        // marking a piece/recipe as known for the menu. Invoking them on the local
        // player is idempotent.
        internal static bool TeachLocalShopContent()
        {
            try
            {
                var player = Player.m_localPlayer;
                if (player == null) return false;
                // anyFailed gathers failures without stopping, so one bad entry keeps neither the
                // remaining pieces nor the recipe from being taught; the method returns true only
                // when nothing failed.
                bool anyFailed = false;
                if (_pieceTable != null && _pieceTable.m_pieces != null &&
                    AddKnownPieceMethod != null)
                {
                    foreach (var candidate in _pieceTable.m_pieces)
                    {
                        if (candidate == null) continue;
                        Piece piece;
                        // GetComponent on a destroyed entry can throw, so such an entry is skipped
                        // like a null one.
                        try { piece = candidate.GetComponent<Piece>(); }
                        catch (System.Exception) { continue; }
                        if (piece == null) continue;
                        try
                        {
                            AddKnownPieceMethod.Invoke(player, new object[] { piece });
                        }
                        catch (System.Exception e)
                        {
                            anyFailed = true;
                            Log?.LogWarning($"[Economy] Teaching '{candidate.name}' failed: {e.Message}");
                        }
                    }
                }
                else
                {
                    // No table yet, because the tool or marker was never cloned, or no
                    // AddKnownPiece method counts as a failure, but the recipe step below still
                    // runs.
                    anyFailed = true;
                }

                if (!EnsureToolRecipeKnown(player))
                {
                    anyFailed = true;
                }
                return !anyFailed;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        private static bool EnsureToolRecipeKnown(Player player)
        {
            try
            {
                // Returns false when no recipe with the tool's recipe name exists, for instance
                // before WireRecipe has succeeded.
                if (AddKnownRecipeMethod == null) return false;
                if (ObjectDB.instance == null || ObjectDB.instance.m_recipes == null) return false;
                string toolRecipeName = ClonedToolPrefabName + "_Recipe";
                foreach (var recipe in ObjectDB.instance.m_recipes)
                {
                    if (recipe == null || recipe.name != toolRecipeName) continue;
                    try
                    {
                        AddKnownRecipeMethod.Invoke(player, new object[] { recipe });
                    }
                    catch (System.Exception e)
                    {
                        Log?.LogWarning($"[Economy] Teaching tool recipe failed: {e.Message}");
                        return false;
                    }
                    // Returning after the first match means duplicate recipes with this name are
                    // taught only once.
                    return true;
                }
                return false;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        private static void ZNetScene_Awake_Postfix(ZNetScene __instance)
        {
            try
            {
                // Cached so a later CopyOtherDB postfix can register the tool into this scene.
                _znetScene = __instance;
                EnsureMarkerCloned(__instance);
                EnsureTreasuryCloned(__instance);
                // The tool is null here when CopyOtherDB has not run yet; RegisterIntoZNetScene
                // ignores null, and the CopyOtherDB hook registers the tool once it exists.
                RegisterIntoZNetScene(__instance, _markerPrefab);
                RegisterIntoZNetScene(__instance, _treasuryPrefab);
                RegisterIntoZNetScene(__instance, _toolPrefab);
                TryWirePieceTable();
            }
            catch (System.Exception e)
            {
                Log?.LogError("[Economy] ZNetScene registration failed: " + e);
            }
        }

        private static void ObjectDB_CopyOtherDB_Postfix(ObjectDB __instance)
        {
            try
            {
                _objectDb = __instance;
                EnsureToolCloned(__instance);
                // The Contains check keeps repeated CopyOtherDB calls from adding the tool twice,
                // and UpdateRegisters is invoked only when the list actually changed.
                if (_toolPrefab != null && !__instance.m_items.Contains(_toolPrefab))
                {
                    __instance.m_items.Add(_toolPrefab);
                    UpdateRegistersMethod?.Invoke(__instance, null);
                }
                // Registers the tool only when ZNetScene.Awake has already run; in the other
                // order, the Awake hook registers it itself.
                if (_znetScene != null)
                {
                    RegisterIntoZNetScene(_znetScene, _toolPrefab);
                }
                TryWirePieceTable();
            }
            catch (System.Exception e)
            {
                Log?.LogError("[Economy] ObjectDB registration failed: " + e);
            }
        }

        private static void RegisterIntoZNetScene(ZNetScene scene, GameObject prefab)
        {
            if (prefab == null || scene == null) return;
            // The list is chosen by whether the clone kept a ZNetView from its base prefab:
            // networked prefabs go to m_prefabs, all others to m_nonNetViewPrefabs.
            var list = prefab.GetComponent<ZNetView>() != null
                ? scene.m_prefabs
                : scene.m_nonNetViewPrefabs;
            if (list != null && !list.Contains(prefab)) list.Add(prefab);
            if (NamedPrefabsField == null) return;
            var named = NamedPrefabsField.GetValue(scene) as Dictionary<int, GameObject>;
            if (named == null) return;
            // The index is keyed by the stable hash of the prefab name, so a lookup of the clone's
            // name resolves to this clone; assigning by key overwrites an earlier entry with the
            // same hash rather than throwing on a duplicate.
            int hash = prefab.name.GetStableHashCode();
            named[hash] = prefab;
        }

        private static void EnsureToolCloned(ObjectDB db)
        {
            if (_toolCloneAttempted) return;
            _toolCloneAttempted = true;
            string basePrefabName = EconomyPlugin.ShopToolBasePrefab.Value;
            // The configured name is looked up in the ObjectDB passed to the hook; a missing name
            // leaves _toolPrefab null, which also blocks piece-table and recipe wiring.
            var basePrefab = db != null ? db.GetItemPrefab(basePrefabName) : null;
            if (basePrefab == null)
            {
                Log?.LogError($"[Economy] Base tool prefab '{basePrefabName}' not found in ObjectDB - " +
                    $"shop-placement tool disabled until [Economy] ShopToolBasePrefab is corrected.");
                return;
            }
            _toolPrefab = CloneItemPrefab(basePrefab, ClonedToolPrefabName);
            Log?.LogInfo($"[Economy] Cloned tool prefab from '{basePrefabName}'.");
        }

        private static void EnsureMarkerCloned(ZNetScene scene)
        {
            if (_markerCloneAttempted) return;
            _markerCloneAttempted = true;
            string basePieceName = EconomyPlugin.ShopMarkerBasePrefab.Value;
            // Build pieces are resolved through ZNetScene, unlike the tool, which is resolved
            // through ObjectDB.
            var basePiece = scene != null ? scene.GetPrefab(basePieceName) : null;
            if (basePiece == null)
            {
                Log?.LogError($"[Economy] Base marker piece '{basePieceName}' not found in ZNetScene - " +
                    $"shop-placement tool disabled until [Economy] ShopMarkerBasePrefab is corrected.");
                return;
            }
            _markerPrefab = CloneMarkerPiece(basePiece, ClonedMarkerPrefabName);
            Log?.LogInfo($"[Economy] Cloned marker piece from '{basePieceName}'.");
        }

        private static void EnsureTreasuryCloned(ZNetScene scene)
        {
            if (_treasuryCloneAttempted) return;
            _treasuryCloneAttempted = true;
            string basePieceName = EconomyPlugin.TreasuryBasePrefab.Value;
            var basePiece = scene != null ? scene.GetPrefab(basePieceName) : null;
            if (basePiece == null)
            {
                Log?.LogError($"[Economy] Base chest prefab '{basePieceName}' not found in ZNetScene - " +
                    $"Treasury placement disabled until [Economy] TreasuryBasePrefab is corrected.");
                return;
            }
            _treasuryPrefab = CloneTreasuryPiece(basePiece, ClonedTreasuryPrefabName);
            Log?.LogInfo($"[Economy] Cloned Treasury piece from '{basePieceName}'.");
        }

        private static void ForceShopPieceCategory(Piece piece)
        {
            if (piece == null) return;
            // Every cloned shop piece is put in Misc and enabled, whatever category or enabled
            // state the base piece had.
            piece.m_category = Piece.PieceCategory.Misc;
            piece.m_enabled = true;
        }

        private static Transform EnsurePrefabContainer()
        {
            // Created once and reused, so all three clones share one parent.
            if (_prefabContainer != null) return _prefabContainer;
            var container = new GameObject("NorvetecEconomyPrefabContainer");
            // Deactivated before any clone is parented, so the clones stay inactive in the
            // hierarchy and never show or run as live objects in the world; DontDestroyOnLoad
            // keeps them across scene loads.
            container.SetActive(false);
            Object.DontDestroyOnLoad(container);
            _prefabContainer = container.transform;
            return _prefabContainer;
        }

        private static GameObject CloneItemPrefab(GameObject source, string newName)
        {
            var clone = Object.Instantiate(source, EnsurePrefabContainer());
            // Renamed before registration because RegisterIntoZNetScene hashes the name and the
            // recipe lookups depend on it.
            clone.name = newName;
            var itemDrop = clone.GetComponent<ItemDrop>();
            if (itemDrop != null && itemDrop.m_itemData != null
                && itemDrop.m_itemData.m_shared != null)
            {
                itemDrop.m_itemData.m_shared.m_name = ShopToolDisplayName;
            }
            return clone;
        }

        private static GameObject CloneMarkerPiece(GameObject source, string newName)
        {
            var clone = Object.Instantiate(source, EnsurePrefabContainer());
            clone.name = newName;
            var piece = clone.GetComponent<Piece>();
            if (piece != null)
            {
                piece.m_name = MarketStallDisplayName;
                piece.m_description = MarketStallDisplayDescription;
                piece.m_canRockJade = true;
                ForceShopPieceCategory(piece);
            }
            // The stall-marker component is added to the prefab itself, so every copy placed from
            // it carries the stall registration behaviour.
            var marker = clone.AddComponent<EconomyStallMarker>();
            marker.Init();
            return clone;
        }

        private static GameObject CloneTreasuryPiece(GameObject source, string newName)
        {
            var clone = Object.Instantiate(source, EnsurePrefabContainer());
            clone.name = newName;
            var piece = clone.GetComponent<Piece>();
            if (piece != null)
            {
                piece.m_name = TreasuryDisplayName;
                piece.m_description = TreasuryDisplayDescription;
                piece.m_canRockJade = true;
                ForceShopPieceCategory(piece);
            }
            // Remove the clone's Container before Init() so the chest's own
            // inventory panel is never bound to this marker.
            var container = clone.GetComponent<Container>();
            if (container != null)
            {
                Object.Destroy(container);
            }
            var marker = clone.AddComponent<TreasuryMarker>();
            marker.Init();
            return clone;
        }

        private static void TryWirePieceTable()
        {
            ItemDrop toolItem = null;
            // The table is built once and only after both the tool and the marker exist; both
            // hooks call here, so the hook that completes the pair does the wiring.
            if (!_pieceTableWired && _toolPrefab != null && _markerPrefab != null)
            {
                _pieceTableWired = true;
                toolItem = _toolPrefab.GetComponent<ItemDrop>();
                if (toolItem == null || toolItem.m_itemData == null
                    || toolItem.m_itemData.m_shared == null)
                {
                    Log?.LogError("[Economy] Cloned tool has no ItemDrop.SharedData - cannot wire a piece table.");
                    return;
                }

                // Dedicated PieceTable holding only the mod's pieces. Wiring the marker
                // onto the shared "Hammer" table would pollute every hammer's placement
                // data.
                var pieceTableHolder = new GameObject("NorvetecShopTool_PieceTable");
                // The holder is kept across scene loads so the tool's m_buildPieces reference
                // keeps pointing at a live table.
                Object.DontDestroyOnLoad(pieceTableHolder);
                _pieceTable = pieceTableHolder.AddComponent<PieceTable>();
                // AddComponent may leave the list null, so a list is created before the marker is
                // added.
                if (_pieceTable.m_pieces == null)
                    _pieceTable.m_pieces = new List<GameObject>();
                _pieceTable.m_pieces.Add(_markerPrefab);

                // The clone's shared data now points at this table, and
                // Player_SetPlaceMode_Postfix recognises the table by this same reference.
                toolItem.m_itemData.m_shared.m_buildPieces = _pieceTable;
                Log?.LogInfo("[Economy] Shop-placement tool fully wired: " +
                    $"'{ClonedToolPrefabName}' can place '{ClonedMarkerPrefabName}'.");
            }
            // Runs on every call, not only the first, because the treasury clone may appear after
            // the table was built; Contains keeps it from being added twice.
            if (_pieceTable != null && _treasuryPrefab != null && !_pieceTable.m_pieces.Contains(_treasuryPrefab))
            {
                // Same isolated table as the market-stall marker.
                _pieceTable.m_pieces.Add(_treasuryPrefab);
                Log?.LogInfo($"[Economy] Shop-placement tool also wired to place '{ClonedTreasuryPrefabName}'.");
            }

            if (!_recipeWired)
            {
                // toolItem is set only when this call built the table; otherwise it is fetched
                // again from the tool prefab.
                if (toolItem == null)
                {
                    if (_toolPrefab == null) return;
                    toolItem = _toolPrefab.GetComponent<ItemDrop>();
                    if (toolItem == null || toolItem.m_itemData == null || toolItem.m_itemData.m_shared == null)
                        return;
                }
                // On failure _recipeWired stays false, so the next hook call or RetryRecipeWire
                // tries again.
                if (WireRecipe(toolItem))
                {
                    _recipeWired = true;
                }
            }
        }

        private static bool WireRecipe(ItemDrop toolItem)
        {
            // Without a cached ObjectDB the recipe has nowhere to go, so the call returns false
            // and is retried later.
            if (_objectDb == null) return false;

            // The station is resolved by name through ZNetScene first, then by
            // scanning its prefab lists for a unique workbench.
            string stationName = EconomyPlugin.ShopToolCraftingStation.Value;
            var stationPrefab = _znetScene != null ? _znetScene.GetPrefab(stationName) : null;
            // Also checks the current scene singleton when it differs from the instance cached by
            // the Awake hook.
            if (stationPrefab == null && ZNetScene.instance != null && ZNetScene.instance != _znetScene)
            {
                stationPrefab = ZNetScene.instance.GetPrefab(stationName);
            }
            if (stationPrefab == null && _znetScene != null)
            {
                stationPrefab = FindStationByScan(_znetScene, stationName);
            }
            // A station still missing after the scan returns false without an error here, since
            // FindStationByScan has already logged or deferred.
            if (stationPrefab == null) return false;

            var station = stationPrefab.GetComponent<CraftingStation>();
            if (station == null)
            {
                Log?.LogError($"[Economy] Crafting station '{stationName}' not found or has no CraftingStation component - " +
                    $"shop-setup tool recipe disabled until [Economy] ShopToolCraftingStation is corrected.");
                return false;
            }

            var resources = new List<Piece.Requirement>();
            // Every requirement must resolve, and the first missing item aborts the whole recipe.
            // Example: if Wood and FineWood are found but the currency prefab name is wrong, two
            // requirements are built, the method returns false and no recipe is created.
            if (!TryAddRequirement(resources, "Wood", EconomyPlugin.ShopToolWoodCost.Value)) return false;
            if (!TryAddRequirement(resources, "FineWood", EconomyPlugin.ShopToolFineWoodCost.Value)) return false;
            if (!TryAddRequirement(resources, EconomyPlugin.CurrencyItemPrefab.Value, EconomyPlugin.ShopToolCoinCost.Value))
                return false;

            // The recipe name must equal the one RecipePresent and EnsureToolRecipeKnown search
            // for.
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = ClonedToolPrefabName + "_Recipe";
            recipe.m_item = toolItem;
            recipe.m_amount = 1;
            recipe.m_enabled = true;
            recipe.m_craftingStation = station;
            recipe.m_resources = resources.ToArray();

            // Added directly to m_recipes; the _recipeWired flag and the RecipePresent gate in
            // RetryRecipeWire keep later passes from adding another copy.
            _objectDb.m_recipes.Add(recipe);
            Log?.LogInfo($"[Economy] Shop-setup tool recipe wired: {resources.Count} resource(s) at '{stationName}'.");
            return true;
        }

        // Fallback when the configured station is not found by name: list every
        // crafting station that is present and take the workbench match if there is
        // exactly one. Empty lists mean the scene is not populated yet, so the
        // wire is deferred to the post-boot retry.
        private static GameObject FindStationByScan(ZNetScene scene, string wanted)
        {
            try
            {
                var present = new List<string>();
                GameObject uniqueWorkbench = null;
                int workbenches = 0;
                var lists = new List<GameObject>[] { scene.m_prefabs, scene.m_nonNetViewPrefabs };
                foreach (var list in lists)
                {
                    if (list == null) continue;
                    foreach (var candidate in list)
                    {
                        if (candidate == null) continue;
                        CraftingStation stationComponent = null;
                        try { stationComponent = candidate.GetComponent<CraftingStation>(); }
                        catch (System.Exception) { continue; }
                        if (stationComponent == null) continue;
                        present.Add(candidate.name);
                        // Any station whose prefab name contains "workbench", ignoring case, is
                        // counted; uniqueWorkbench keeps the last such match and is used only when
                        // the count is exactly 1. Example: one match in each list gives a count of
                        // 2 and returns null.
                        if (candidate.name.IndexOf("workbench", System.StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            uniqueWorkbench = candidate;
                            workbenches++;
                        }
                    }
                }
                if (present.Count == 0)
                {
                    Log?.LogInfo("[Economy] Station lists not yet populated - deferring recipe wire to the post-boot retry.");
                    return null;
                }
                Log?.LogWarning($"[Economy] Crafting station '{wanted}' not found by name; stations present: {string.Join(", ", present.ToArray())}.");
                if (workbenches == 1)
                {
                    Log?.LogWarning($"[Economy] Using unique workbench match '{uniqueWorkbench.name}' - set [Economy] ShopToolCraftingStation to this value to silence this scan.");
                    return uniqueWorkbench;
                }
                return null;
            }
            catch (System.Exception e)
            {
                Log?.LogWarning($"[Economy] Station scan failed (retried next pass): {e.Message}");
                return null;
            }
        }

        /// <summary>
        /// Post-boot heal pass: re-registers the cloned prefabs into the live ObjectDB
        /// and ZNetScene and wires the tool recipe again when it is missing.
        /// </summary>
        internal static bool RetryRecipeWire()
        {
            try
            {
                // The current singletons replace the cached references, so every step below works
                // on the instances now in use.
                if (ObjectDB.instance != null) _objectDb = ObjectDB.instance;
                if (ZNetScene.instance != null) _znetScene = ZNetScene.instance;
                if (_objectDb == null || _znetScene == null) return false;
                // Gate on whether the recipe is present in the live ObjectDB, not on
                // whether _recipeWired says it was wired before.
                if (RecipePresent(_objectDb))
                {
                    _recipeWired = true;
                    return true;
                }
                // Clearing the flag lets TryWirePieceTable call WireRecipe again on this pass.
                _recipeWired = false;
                // The cloned tool may have been dropped from m_items along with the
                // recipe - re-register it before re-wiring.
                if (_toolPrefab != null && !_objectDb.m_items.Contains(_toolPrefab))
                {
                    _objectDb.m_items.Add(_toolPrefab);
                    UpdateRegistersMethod?.Invoke(_objectDb, null);
                    Log?.LogInfo("[Economy] Re-registered shop tool into the live ObjectDB (post-boot heal).");
                }
                // Registration is repeated for every clone that exists; RegisterIntoZNetScene
                // skips list entries already present and only overwrites the named-index entry.
                if (_toolPrefab != null) RegisterIntoZNetScene(_znetScene, _toolPrefab);
                if (_markerPrefab != null) RegisterIntoZNetScene(_znetScene, _markerPrefab);
                if (_treasuryPrefab != null) RegisterIntoZNetScene(_znetScene, _treasuryPrefab);
                TryWirePieceTable();
                // True only when WireRecipe succeeded during this pass.
                return _recipeWired;
            }
            catch (System.Exception e)
            {
                Log?.LogWarning($"[Economy] Recipe retry failed (retried next tick): {e.Message}");
                return false;
            }
        }

        // Scan for the shop tool's recipe in the live ObjectDB, matching the exact
        // name WireRecipe builds.
        private static bool RecipePresent(ObjectDB db)
        {
            if (db == null || db.m_recipes == null) return false;
            string wanted = ClonedToolPrefabName + "_Recipe";
            foreach (var r in db.m_recipes)
            {
                // Exact, case-sensitive name comparison; null entries in the list are skipped.
                if (r != null && r.name == wanted) return true;
            }
            return false;
        }

        private static bool TryAddRequirement(List<Piece.Requirement> resources, string resItemName, int amount)
        {
            // Resolved through the cached ObjectDB, so _objectDb must be set; a prefab without an
            // ItemDrop counts as missing and aborts the recipe.
            var resItemPrefab = _objectDb != null ? _objectDb.GetItemPrefab(resItemName) : null;
            var resItem = resItemPrefab != null ? resItemPrefab.GetComponent<ItemDrop>() : null;
            if (resItem == null)
            {
                Log?.LogError($"[Economy] Recipe resource '{resItemName}' not found in ObjectDB - " +
                    $"shop-setup tool recipe disabled until this resolves.");
                return false;
            }
            resources.Add(new Piece.Requirement { m_resItem = resItem, m_amount = amount });
            return true;
        }
    }
}
