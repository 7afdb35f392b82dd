using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Norvetec.Core;
using Norvetec.Core.ModCheck;
using Norvetec.Core.Networking;
using Norvetec.Economy.Data;
using Norvetec.Economy.Prefabs;
using Norvetec.Economy.UI;
using UnityEngine;

namespace Norvetec.Economy
{
    /// <summary>
    /// Norvetec.Economy entry point: binds the configuration, opens the stores, registers the
    /// network handlers, prefab patches and chat commands, and adds the periodic helper components.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("com.norvetec.core")]
    public class EconomyPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.norvetec.economy";
        public const string PluginName = "Norvetec.Economy";
        public const string PluginVersion = "0.7.1";

        public const string Category = "Economy";

        internal static ManualLogSource Log;

        /// <summary>
        /// Anti-abuse ceiling on a single /market edit field value.
        /// </summary>
        public static ConfigEntry<int> MaxListingFieldLength;

        /// <summary>
        /// Anti-abuse ceiling on a /order create description - same shape as
        /// MaxListingFieldLength but a separate ceiling, since an order's description is a
        /// different kind of free text than a listing field.
        /// </summary>
        public static ConfigEntry<int> MaxOrderFieldLength;

        /// <summary>
        /// Anti-abuse ceiling on a single /contract give/get text, dispute reason, or
        /// ruling note - same shape as the two above.
        /// </summary>
        public static ConfigEntry<int> MaxContractFieldLength;

        /// <summary>
        /// Default hours a new contract proposal stays answerable. Clamped at use, not here, so a
        /// /contract propose hours:&lt;n&gt; override can go anywhere in the allowed range without
        /// a config edit first.
        /// </summary>
        public static ConfigEntry<int> ContractProposalHours;

        /// <summary>Contract lifecycle - time an accepted/fulfill-claimed contract stays completable before auto-expiring.</summary>
        public static ConfigEntry<int> ContractExpiryDays;

        /// <summary>
        /// Radius of the location claim made when a shop-setup tool marker is placed -
        /// ILocationRegistry.Register requires a positive radius, and a small one is right: this is
        /// "claim the stall spot", not a build zone.
        /// </summary>
        public static ConfigEntry<float> DefaultStallRadius;

        /// <summary>
        /// Prefab the shop-setup tool is cloned from. Default "Hammer" - unverified; if the startup
        /// log reports that this prefab was not found, correct the value in the config.
        /// </summary>
        public static ConfigEntry<string> ShopToolBasePrefab;

        /// <summary>
        /// Prefab the market-stall marker's visuals are cloned from. Default "sign" - Valheim's
        /// signpost piece prefab, whose loc key is "piece_sign" but whose prefab name is just "sign".
        /// </summary>
        public static ConfigEntry<string> ShopMarkerBasePrefab;

        /// <summary>
        /// Item prefab this plugin uses as its currency for display purposes. Default "Coins" -
        /// unverified; if the startup log reports that this prefab was not found, correct the value
        /// in the config.
        /// </summary>
        public static ConfigEntry<string> CurrencyItemPrefab;

        /// <summary>
        /// Crafting station the shop-setup tool's recipe requires nearby. Default "piece_workbench".
        /// </summary>
        public static ConfigEntry<string> ShopToolCraftingStation;

        public static ConfigEntry<int> ShopToolWoodCost;
        public static ConfigEntry<int> ShopToolFineWoodCost;
        public static ConfigEntry<int> ShopToolCoinCost;

        /// <summary>
        /// Starting gold balance a player's ledger is created with the first time it is
        /// touched - a one-time default, not a periodic grant.
        /// </summary>
        public static ConfigEntry<long> StartingGoldBalance;

        /// <summary>
        /// Whether /contract confirm moves actual gold through the currency ledger, or leaves it
        /// purely honor-based.
        /// </summary>
        public static ConfigEntry<bool> AutoSettleContractGold;

        /// <summary>
        /// Amount of gold credited per 1 hacksilver converted from Discord. Starting value,
        /// expected to be tuned per server.
        /// </summary>
        public static ConfigEntry<float> HacksilverToGoldRate;

        /// <summary>
        /// Master switch for the hacksilver->gold conversion bridge. If disabled after some player
        /// already converted hacksilver, their pending grant is dropped (logged loudly) - no
        /// automatic compensation exists.
        /// </summary>
        public static ConfigEntry<bool> EnableHacksilverConversion;

        /// <summary>
        /// Radius of the location claim /property register makes - same shape and rationale as
        /// DefaultStallRadius.
        /// </summary>
        public static ConfigEntry<float> DefaultRentalPropertyRadius;

        /// <summary>How long a /property sell or /property rent offer stays answerable before auto-expiring.</summary>
        public static ConfigEntry<int> PropertyOfferMinutes;

        /// <summary>How often RentCollector checks every active rental for due rent, fixed-term expiry, and eviction eligibility.</summary>
        public static ConfigEntry<int> RentCollectionSweepMinutes;

        /// <summary>Consecutive days a missed rent payment is tolerated before the tenant is evicted.</summary>
        public static ConfigEntry<int> RentalGraceDaysBeforeEviction;

        /// <summary>Anti-abuse ceiling on a single rental's per-period rent - not a real price control.</summary>
        public static ConfigEntry<long> MaxRentAmountPerPeriod;

        /// <summary>
        /// Prefab the Treasury is cloned from - a plain chest whose own Container component is
        /// removed; the Treasury Panel is the deposit/withdraw surface.
        /// </summary>
        public static ConfigEntry<string> TreasuryBasePrefab;

        /// <summary>How close a player must be to a Treasury's own registered position for a deposit/withdraw request to be accepted.</summary>
        public static ConfigEntry<float> TreasuryInteractRadius;

        /// <summary>Anti-abuse ceiling on a single Treasury deposit or withdraw - same shape as MaxRentAmountPerPeriod.</summary>
        public static ConfigEntry<long> MaxTreasuryTransactionAmount;

        /// <summary>Anti-abuse ceiling on total gold withdrawn from one Treasury per UTC day - daily, not per request, so many small requests in quick succession can't sidestep it.</summary>
        public static ConfigEntry<long> MaxTreasuryWithdrawalPerDay;

        private void Awake()
        {
            // Assigned before the readiness check so the error below can be logged.
            Log = Logger;

            // The core plugin is a hard dependency, so this check is defensive, not a realistic
            // failure path.
            if (!NorvetecCore.IsReady)
            {
                Log.LogError("[Economy] Norvetec.Core is present but not initialised. Economy will not start.");
                // Returning here leaves every ConfigEntry null, so the tickers and command
                // handlers are never registered and must not be reached.
                return;
            }

            MaxListingFieldLength = Config.Bind(
                Category,
                "MaxListingFieldLength",
                200,
                "Maximum characters in any single /market edit field.");

            MaxOrderFieldLength = Config.Bind(
                Category,
                "MaxOrderFieldLength",
                200,
                "Maximum characters in a /order create description.");

            MaxContractFieldLength = Config.Bind(
                Category,
                "MaxContractFieldLength",
                200,
                "Maximum characters in a /contract give/get text, dispute reason, or ruling note.");

            ContractProposalHours = Config.Bind(
                Category,
                "ContractProposalHours",
                48,
                "Default hours a contract proposal stays answerable. Per-proposal override with hours:<n> (clamped 1-168 at use).");

            ContractExpiryDays = Config.Bind(
                Category,
                "ContractExpiryDays",
                7,
                "Days an accepted contract stays completable before expiring (clamped 1-30 at use). Proposals use ContractProposalHours instead; disputes never auto-expire.");

            DefaultStallRadius = Config.Bind(
                Category,
                "DefaultStallRadius",
                4f,
                "Radius of the location claim registered when a shop-setup tool marker is placed. ILocationRegistry.Register requires a positive radius.");

            ShopToolBasePrefab = Config.Bind(
                Category,
                "ShopToolBasePrefab",
                "Hammer",
                "Vanilla item prefab the shop-setup tool is cloned from. UNVERIFIED live - see KNOWN_LIMITATIONS.md. If the startup log reports this prefab was not found, correct it here.");

            ShopMarkerBasePrefab = Config.Bind(
                Category,
                "ShopMarkerBasePrefab",
                // Valheim's signpost piece prefab is named just "sign", although its loc key is
                // "piece_sign".
                "sign",
                "Vanilla piece prefab the market-stall marker's visuals are cloned from. Confirmed live 2026-09-15 via ZNetScene.GetPrefabNames() - the real name breaks the usual loc-key-equals-prefab-name convention (loc key is 'piece_sign', real prefab name is just 'sign'). See KNOWN_LIMITATIONS.md.");

            CurrencyItemPrefab = Config.Bind(
                Category,
                "CurrencyItemPrefab",
                "Coins",
                "Vanilla item prefab used as this plugin's currency for display purposes. UNVERIFIED live - see KNOWN_LIMITATIONS.md.");

            ShopToolCraftingStation = Config.Bind(
                Category,
                "ShopToolCraftingStation",
                "piece_workbench",
                "Vanilla crafting station piece the shop-setup tool's recipe requires nearby. If the startup log reports this prefab was not found, correct it here.");

            ShopToolWoodCost = Config.Bind(Category, "ShopToolWoodCost", 10, "Wood required to craft the shop-setup tool.");
            ShopToolFineWoodCost = Config.Bind(Category, "ShopToolFineWoodCost", 4, "Fine Wood required to craft the shop-setup tool.");
            ShopToolCoinCost = Config.Bind(Category, "ShopToolCoinCost", 5, "Coins (see CurrencyItemPrefab) required to craft the shop-setup tool - a small buy-in, not a real price control.");

            StartingGoldBalance = Config.Bind(
                Category,
                "StartingGoldBalance",
                0L,
                "Gold balance a player's currency ledger starts from the first time it is touched. Not a periodic grant - a one-time default for an untouched ledger.");

            AutoSettleContractGold = Config.Bind(
                Category,
                "AutoSettleContractGold",
                true,
                "If true, a contract's gold:<n> amount actually moves via the currency ledger when /contract confirm completes it. If false, restores Phase 1.5's original honor-based behavior where GoldAmount is display-only.");

            HacksilverToGoldRate = Config.Bind(
                Category,
                "HacksilverToGoldRate",
                0.5f,
                "Gold granted per 1 hacksilver converted from Discord (ADR-0019). Starting value - tune per server. Amounts that floor() to 0 gold are skipped, never silently discarded.");

            EnableHacksilverConversion = Config.Bind(
                Category,
                "EnableHacksilverConversion",
                true,
                "Master switch for the hacksilver->gold conversion bridge. If disabled after a player already converted, the pending grant is dropped (logged loudly) - no automatic compensation exists; see KNOWN_LIMITATIONS.md.");

            DefaultRentalPropertyRadius = Config.Bind(
                Category,
                "DefaultRentalPropertyRadius",
                10f,
                "Radius of the location claim registered by /property register. ILocationRegistry.Register requires a positive radius.");

            PropertyOfferMinutes = Config.Bind(
                Category,
                "PropertyOfferMinutes",
                30,
                "How long a /property sell or /property rent offer stays answerable.");

            RentCollectionSweepMinutes = Config.Bind(
                Category,
                "RentCollectionSweepMinutes",
                60,
                "How often (minutes) RentCollector checks every active rental for due rent, fixed-term expiry, and eviction eligibility.");

            RentalGraceDaysBeforeEviction = Config.Bind(
                Category,
                "RentalGraceDaysBeforeEviction",
                3,
                "Consecutive days a missed rent payment is tolerated before eviction.");

            MaxRentAmountPerPeriod = Config.Bind(
                Category,
                "MaxRentAmountPerPeriod",
                10000L,
                "Anti-abuse ceiling on a single rental's per-period rent - not a real price control.");

            TreasuryBasePrefab = Config.Bind(
                Category,
                "TreasuryBasePrefab",
                "piece_chest",
                "Vanilla chest piece the Treasury is cloned from. UNVERIFIED live - see KNOWN_LIMITATIONS.md. If the startup log reports this prefab was not found, correct it here. The clone's own Container component is always removed (ADR-0028).");

            TreasuryInteractRadius = Config.Bind(
                Category,
                "TreasuryInteractRadius",
                8f,
                "How close (in meters) a player must be to a Treasury's registered position for a deposit/withdraw request to be accepted.");

            MaxTreasuryTransactionAmount = Config.Bind(
                Category,
                "MaxTreasuryTransactionAmount",
                5000L,
                "Anti-abuse ceiling on a single Treasury deposit or withdraw.");

            MaxTreasuryWithdrawalPerDay = Config.Bind(
                Category,
                "MaxTreasuryWithdrawalPerDay",
                20000L,
                "Anti-abuse ceiling on total gold withdrawn from one Treasury per UTC day.");

            // Stores are opened before handlers and commands are registered, so no handler can run
            // against a store that is not yet open.
            EconomyStores.Open();

            EconomyService.RegisterHandlers();

            EconomyPrefabs.ApplyPatches();

            // Chat commands.
            ClientCommands.Register(
                "market",
                "/market edit <field> <value> | /market list [filter] | /market remove - see /market help",
                EconomyService.HandleMarketCommand);

            ClientCommands.Register(
                "order",
                "/order create <description> [gold:<amount>] | /order list [filter] | /order cancel <id> | /order fulfill <id>",
                EconomyService.HandleOrderCommand);

            ClientCommands.Register(
                "contract",
                "/contract propose <player> <give> get:<get> | /contract pending | list | show | claim | confirm | dispute | cancel | rule - see /contract help",
                EconomyService.HandleContractCommand);

            ClientCommands.Register(
                "economy",
                "/economy balance [player] | history [player] [count] | grant <player> <amount> <reason> | freeze|unfreeze <player> | repair-balance <player> - see /economy help",
                EconomyService.HandleEconomyCommand);

            ClientCommands.Register(
                "property",
                "/property register <radius> | list | sell <id> <buyer> <price> | rent offer <id> <player> <rent> <period-days> [end-days] | pending | accept <id> | decline <id> | rent pay|status|end <id> - see /property help",
                EconomyService.HandlePropertyCommand);

            // These components live on the plugin's own GameObject and drive their work from
            // Update, so they run every frame from this point on.
            gameObject.AddComponent<CurrencyPrefabDiagnostic>();

            gameObject.AddComponent<RecipeWireDiagnostic>();

            gameObject.AddComponent<ShopTeachTicker>();

            gameObject.AddComponent<RentCollector>();

            gameObject.AddComponent<MarkerSweepTicker>();

            // Input patches for the Treasury Panel's amount prompt.
            TreasuryPanel.ApplyTakeInputPatch();
            // Both Treasury input patches are applied after the stores and handlers they depend on
            // are set up.
            TreasuryPanel.ApplyChatEnterPatch();

            // Shared client mod-compatibility handshake.
            ModCheckService.RegisterClientPlugin(PluginGuid, PluginVersion);

            // Logs the effective config values at startup so the conversion and rent settings in
            // force can be read from the log.
            Log.LogInfo($"[Economy] {PluginName} v{PluginVersion} ready. Market Listings + Wanted Orders + Contracts (1.5) + shop-placement tool + currency ledger (AutoSettleContractGold={AutoSettleContractGold.Value}) + hacksilver conversion (EnableHacksilverConversion={EnableHacksilverConversion.Value}, rate={HacksilverToGoldRate.Value}) + Landlord (rent sweep every {RentCollectionSweepMinutes.Value}m) + Treasury (interact radius {TreasuryInteractRadius.Value}m).");
        }
    }

    /// <summary>
    /// Runs MarkerSweep.Tick every 5 seconds. Same throttle-plus-try/catch shape as every other
    /// Economy ticker here.
    /// </summary>
    internal class MarkerSweepTicker : MonoBehaviour
    {
        /// <summary>
        /// Starts at 0, so the first Update sweeps at once.
        /// </summary>
        private float _nextSweep;

        private void Update()
        {
            try
            {
                // realtimeSinceStartup is used rather than game time, so the throttle keeps
                // running while the game is paused or time-scaled.
                if (Time.realtimeSinceStartup < _nextSweep)
                {
                    return;
                }
                // The next slot is set before Tick runs, so a throwing Tick is still retried only
                // every 5 seconds instead of every frame.
                _nextSweep = Time.realtimeSinceStartup + 5f;

                Norvetec.Economy.Prefabs.MarkerSweep.Tick();
            }
            catch (System.Exception ex)
            {
                if (EconomyPlugin.Log != null)
                {
                    EconomyPlugin.Log.LogWarning($"[Economy] Marker sweep ticker threw: {ex.Message}");
                }
            }
        }
    }

    /// <summary>
    /// Periodically runs EconomyService.RunRentSweep, every RentCollectionSweepMinutes but never
    /// more often than once a minute.
    /// </summary>
    internal class RentCollector : MonoBehaviour
    {
        private float _nextSweep;

        private void Update()
        {
            try
            {
                // Read each frame so a config change takes effect on the next scheduling; a value
                // of 0 or negative is raised to 60 seconds, e.g. 0 minutes gives a 60-second sweep
                // and 2 gives 120.
                float sweepSeconds = Math.Max(60, EconomyPlugin.RentCollectionSweepMinutes.Value * 60);
                if (Time.realtimeSinceStartup < _nextSweep)
                {
                    return;
                }
                // Scheduled before the sweep, so a sweep that throws waits a full interval before
                // the next try.
                _nextSweep = Time.realtimeSinceStartup + sweepSeconds;

                EconomyService.RunRentSweep();
            }
            catch (System.Exception ex)
            {
                if (EconomyPlugin.Log != null)
                {
                    EconomyPlugin.Log.LogWarning($"[Economy] RentCollector sweep threw: {ex.Message}");
                }
            }
        }
    }

    /// <summary>
    /// Retries EconomyPrefabs.RetryRecipeWire every 5 seconds until it reports wired=true, and
    /// logs ERROR (not a silent give-up) if it still hasn't wired 5 minutes after ObjectDB and
    /// ZNetScene became available. The deadline resets whenever either of them goes away.
    /// </summary>
    internal class RecipeWireDiagnostic : MonoBehaviour
    {
        private float _nextTry;
        /// <summary>
        /// float.MinValue marks "no world yet"; the deadline is only armed once ObjectDB and
        /// ZNetScene both exist.
        /// </summary>
        private float _deadline = float.MinValue;
        private bool _errorReportedThisWorld;

        private void Update()
        {
            try
            {
                if (Time.realtimeSinceStartup < _nextTry)
                {
                    return;
                }
                _nextTry = Time.realtimeSinceStartup + 5f;

                if (ObjectDB.instance == null || ZNetScene.instance == null)
                {
                    // Leaving the world disarms the deadline and the report flag, so each new
                    // world gets its own 5-minute window and its own single error.
                    _deadline = float.MinValue;
                    _errorReportedThisWorld = false;
                    return;
                }

                // Start the clock at the first tick on which the world is available.
                if (_deadline == float.MinValue)
                {
                    _deadline = Time.realtimeSinceStartup + 300f;
                }

                // Once wired, every later tick returns here, so the component keeps polling but
                // never logs again.
                if (EconomyPrefabs.RetryRecipeWire())
                {
                    return;
                }

                // The error is logged at most once per world, not every 5 seconds after the
                // deadline.
                if (!_errorReportedThisWorld && Time.realtimeSinceStartup > _deadline)
                {
                    _errorReportedThisWorld = true;
                    EconomyPlugin.Log.LogError("[Economy] Shop-setup tool recipe STILL unwired 5 minutes after entering a world - see earlier warnings for the cause.");
                }
            }
            catch (Exception)
            {
                // Keep retrying quietly until the next 5-second window.
            }
        }
    }

    /// <summary>
    /// Retries EconomyPrefabs.TeachLocalShopContent every 5 seconds and destroys itself once that
    /// succeeds.
    /// </summary>
    internal class ShopTeachTicker : MonoBehaviour
    {
        private float _nextTry;

        private void Update()
        {
            try
            {
                if (Time.realtimeSinceStartup < _nextTry)
                {
                    return;
                }
                _nextTry = Time.realtimeSinceStartup + 5f;

                if (EconomyPrefabs.TeachLocalShopContent())
                {
                    UnityEngine.Object.Destroy(this);
                }
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Startup diagnostic: once ObjectDB is available, logs whether the CurrencyItemPrefab value
    /// resolves, then destroys itself. Gives up with a warning if ObjectDB still isn't available
    /// 5 minutes after the world began loading.
    /// </summary>
    internal class CurrencyPrefabDiagnostic : MonoBehaviour
    {
        /// <summary>
        /// A negative deadline means not armed; it is armed on the first frame either ObjectDB or
        /// ZNetScene exists.
        /// </summary>
        private float _deadline = -1f;

        private void Update()
        {
            // Both must be missing to reset; ZNetScene alone is enough to start the 5-minute wait
            // for ObjectDB.
            if (ZNetScene.instance == null && ObjectDB.instance == null)
            {
                _deadline = -1f;
                return;
            }

            if (_deadline < 0f)
            {
                _deadline = Time.realtimeSinceStartup + 300f;
            }

            if (ObjectDB.instance == null)
            {
                if (Time.realtimeSinceStartup > _deadline)
                {
                    EconomyPlugin.Log.LogWarning("[Economy] Gave up waiting for ObjectDB to check CurrencyItemPrefab (5 minutes real time elapsed).");
                    Destroy(this);
                }
                return;
            }

            string currencyPrefab = EconomyPlugin.CurrencyItemPrefab.Value;
            GameObject resolved = ObjectDB.instance.GetItemPrefab(currencyPrefab);
            if (resolved != null)
            {
                EconomyPlugin.Log.LogInfo($"[Economy] CurrencyItemPrefab '{currencyPrefab}' resolved successfully.");
            }
            else
            {
                EconomyPlugin.Log.LogError($"[Economy] CurrencyItemPrefab '{currencyPrefab}' did NOT resolve via ObjectDB.GetItemPrefab - correct [Economy] CurrencyItemPrefab in the config once the right name is known.");
            }
            // Destroyed after a single check whether or not the prefab resolved, so the result is
            // logged once per game session.
            Destroy(this);
        }
    }
}
