/*
 * Entry point of the protection plugin. Awake first requires the core library to report ready, and
 * stops otherwise. It then binds four settings under one config section. After that it initialises
 * ProtectionService, routes the "decay" chat command to that service's handler, and attaches the
 * service's Ticker component to the plugin's GameObject. Last, it logs whether automatic
 * destruction is armed. The settings are bound before the service, command and ticker are set up,
 * so they already exist by then.
 */
using BepInEx;
using Norvetec.Core.Networking;
using UnityEngine;

namespace Norvetec.Protection
{
    /// <summary>
    /// Norvetec offline-build protection.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("com.norvetec.core",
        BepInDependency.DependencyFlags.HardDependency)]
    public class ProtectionPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Passed to the BepInPlugin attribute as the plugin's identity, together with the name and
        /// version below.
        /// </summary>
        public const string PluginGuid = "com.norvetec.protection";
        public const string PluginName = "Norvetec.Protection";
        public const string PluginVersion = "0.4.7";
        /// <summary>
        /// Config section that holds all four settings bound in Awake; the same name appears in the
        /// armed warning text.
        /// </summary>
        public const string Category = "Protection";

        /// <summary>
        /// Static and internal so other classes in this assembly can log through the plugin's own
        /// log source; it is set as the first step of Awake.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;

        /// <summary>
        /// Public static so other code can read each setting's .Value. These stay null if Awake
        /// returns early.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<int> CensusIntervalMinutes;
        public static BepInEx.Configuration.ConfigEntry<double> AbandonmentWindowDays;
        public static BepInEx.Configuration.ConfigEntry<bool> EnableAutoDestruction;
        public static BepInEx.Configuration.ConfigEntry<int> MaxAutoDestructionsPerSweep;

        void Awake()
        {
            Log = Logger;
            // Returning here skips the config binding, service init, command registration and
            // ticker, so the plugin loads but does nothing.
            if (!Norvetec.Core.NorvetecCore.IsReady)
            {
                Log.LogError("[Protection] Norvetec.Core is present but not initialised. " +
                              "Protection will not start.");
                return;
            }

            // Default of 60 means one automatic sweep per hour.
            CensusIntervalMinutes = Config.Bind(Category, "CensusIntervalMinutes", 60,
                "Minutes between automatic census sweeps. Set to 1 for fast local " +
                "testing (the phase prompt's explicit ask: build -> census -> " +
                "repair -> census within a session).");
            AbandonmentWindowDays = Config.Bind(Category, "AbandonmentWindowDays", 0.0,
                "Days offline before a decay warning reaches 100% (50%/80% fire at " +
                "half/four-fifths of this). DEFAULT 0 = DISABLED ON PURPOSE: the " +
                "phase prompt requires this threshold come from real observed " +
                "census data, not a guess - watch this server's real " +
                "LastSeenUtc/offline patterns for a while before setting a number. " +
                "At 0, no warning ever fires; the pipeline is fully live either way.");
            // This flag is one half of the arming check below; on its own it never arms anything.
            EnableAutoDestruction = Config.Bind(Category, "EnableAutoDestruction", false,
                "ADR-0025 Stage 3: automatic sweep-driven destruction, no admin " +
                "required. DEFAULT FALSE ON PURPOSE - only ever enable this after " +
                "Stage 1's dry-run data has run long enough on this server to " +
                "justify it (the ADR's own explicit rule). Stages 1 and 2 work " +
                "fully with this off. When true, real pieces get destroyed " +
                "automatically every sweep, up to MaxAutoDestructionsPerSweep, " +
                "with no human review.");
            MaxAutoDestructionsPerSweep = Config.Bind(Category,
                "MaxAutoDestructionsPerSweep", 0,
                "Cap on how many pieces Stage 3 destroys per sweep, independent of " +
                "how many are eligible. DEFAULT 0 = Stage 3 destroys nothing even " +
                "if EnableAutoDestruction is true - both settings must be " +
                "deliberately raised together for anything to happen.");

            ProtectionService.Init();
            ClientCommands.Register("decay",
                "/decay census | around [radius] | candidates | destroy <id> - admin-only offline-build tools (destroy is the only destructive subcommand, ADR-0025 Stage 2)",
                ProtectionService.HandleDecayCommand);
            // AddComponent puts the ticker on this plugin's GameObject, so the ticker's Unity
            // lifecycle follows that object.
            gameObject.AddComponent<ProtectionService.Ticker>();

            // Both settings are required. For example, Enable=true with cap=0 gives false and the
            // disarmed branch, while Enable=true with cap=5 gives true and the warning.
            bool armed = EnableAutoDestruction.Value && MaxAutoDestructionsPerSweep.Value > 0;
            // This ready line is logged in both the armed and disarmed cases; only the message
            // that follows differs.
            Log.LogInfo($"[Protection] {PluginName} v{PluginVersion} ready. " +
                         "Steps 2+3 (ADR-0009) plus Step 4 Stages 1+2+3 (ADR-0025): " +
                         "dry-run candidate logging, admin-triggered manual destroy via " +
                         "/decay destroy <id>, and automatic sweep-driven destruction.");
            if (armed)
            {
                Log.LogWarning($"[Protection] AUTO-DESTRUCTION IS ARMED: up to " +
                                $"{MaxAutoDestructionsPerSweep.Value} piece(s) per sweep " +
                                $"will be DESTROYED once their owner has not been seen " +
                                $"for {AbandonmentWindowDays.Value} day(s). Registered " +
                                $"halls/claims are exempt. Set [Protection] " +
                                $"EnableAutoDestruction=false (or " +
                                $"MaxAutoDestructionsPerSweep=0) to disarm.");
            }
            else
            {
                // The current flag and cap values are printed so an operator can see which of the
                // two settings kept destruction off.
                Log.LogInfo($"[Protection] Auto-destruction is DISARMED " +
                             $"(EnableAutoDestruction={EnableAutoDestruction.Value}, " +
                             $"cap={MaxAutoDestructionsPerSweep.Value}) - candidates are " +
                             "logged only, nothing is destroyed automatically.");
            }
        }
    }
}
