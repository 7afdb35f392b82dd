using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Norvetec.Core.Persistence;
using Norvetec.Core.Authorization;
using Norvetec.Core.Consent;
using Norvetec.Core.Events;
using Norvetec.Core.Identity;
using Norvetec.Core.Locations;
using Norvetec.Core.Networking;

namespace Norvetec.Core
{
    /// <summary>
    /// Shared plumbing for the Norvetec suite.
    ///
    /// Everything here is INFRASTRUCTURE. No feature behaviour. No
    /// Harmony patches. No user-facing output. Other plugins take a
    /// hard dependency on this one and call its public API directly;
    /// there is no inter-plugin event bus under ~20
    /// players and ~70 messages/minute.
    ///
    /// Awake() is idempotent: the first instance wins (any later one
    /// is ignored), so every Norvetec plugin can safely
    /// reference NorvetecCore.* from its own Awake().
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class NorvetecCore : BaseUnityPlugin
    {
        /// <summary>
        /// The GUID doubles as the default ModCheckRequiredPlugins value, so a client must at least
        /// report Core itself.
        /// </summary>
        public const string PluginGuid    = "com.norvetec.core";
        public const string PluginName    = "Norvetec.Core";
        public const string PluginVersion = "0.4.12";

        /// <summary>The feature area that owns the Core config keys.</summary>
        public const string Category = "Core";

        /// <summary>
        /// Set by the first Awake only; a non-null value makes every later Awake return before
        /// touching the static services.
        /// </summary>
        private static NorvetecCore _instance;
        internal static ManualLogSource Log;

        public static ConfigEntry<bool> VerboseLogging;
        public static ConfigEntry<bool> RequireClientMods;
        public static ConfigEntry<int> ModCheckGraceMinutes;
        public static ConfigEntry<string> ModCheckRequiredPlugins;
        public static ConfigEntry<bool> ForceServerConfig;

        /// <summary>
        /// Diagnostic. Logs each joining player's resolved stable id and
        /// reports whether a reconnecting player produced the same value.
        /// Off by default - switch it on only to re-check identity
        /// resolution (e.g. after a Valheim update). IdentityProbe
        /// is the only OPTIONAL component gated on this flag;
        /// EnvelopeTransport and ModCheckService.Ticker are always created.
        /// </summary>
        public static ConfigEntry<bool> LogIdentityOnConnect;

        // --- Core services (direct API, no events) ---------
        public static IEventBus                    Events   { get; private set; }
        /// <summary>
        /// Static setters are private: these are assigned once in Awake and stay null if Awake
        /// throws before reaching them.
        /// </summary>
        public static IPlayerRegistry               Players  { get; private set; }
        public static IConsentService               Consent  { get; private set; }
        public static ILocationRegistry            Locations { get; private set; }
        public static IMessageValidator             MessageValidator { get; private set; }
        public static IMessageDispatcher            Messages         { get; private set; }
        public static IGroupAuthorizationProvider   GroupAuthorization { get; private set; }
        public static EnvelopeTransport             Transport        { get; private set; }

        /// <summary>
        /// Registers the IGroupAuthorizationProvider for the server.
        /// A later registration replaces an earlier one.
        /// </summary>
        public static void RegisterGroupAuthorizationProvider(IGroupAuthorizationProvider provider)
        {
            // No null check, so passing null clears the provider and callers must handle a missing
            // one.
            GroupAuthorization = provider;
        }

        /// <summary>True once Awake() has built everything; later plugins
        /// can check this instead of relying on Awake order alone.</summary>
        public static bool IsReady { get; private set; }

        /// <summary>
        /// Opens a JSON store for the given plugin + record type.
        /// Every plugin MUST use this rather than constructing
        /// JsonPersistentStore directly, so a change to the location
        /// rules only ever happens in one place.
        /// </summary>
        public static IPersistentStore<T> OpenStore<T>(string pluginCategory) where T : class
        {
            // Before IsReady the data root may not exist and Log may be null, so opening a store
            // early is refused instead of silently writing elsewhere.
            if (!IsReady)
                throw new InvalidOperationException(
                    "Norvetec.Core is not initialised.");
            // Each call builds a fresh store; two stores for the same category and type share one
            // folder and see each other's files.
            return new JsonPersistentStore<T>(pluginCategory, Log);
        }

        private void Awake()
        {
            // Checked before any config binding so a duplicate instance never rebinds entries or
            // replaces the static services.
            if (_instance != null)
            {
                Logger.LogWarning("[Core] A second instance was created; ignoring it.");
                return; // BepInEx can create duplicate instances - first one wins.
            }
            _instance = this;
            Log = Logger;

            // Any failure below leaves IsReady false, which makes OpenStore throw for every
            // dependent plugin rather than half-working.
            try
            {
                VerboseLogging = Config.Bind(Category, "VerboseLogging", false,
                    "Log every event publication and message dispatch. Noisy - for diagnosing a specific problem, not for normal running.");
                LogIdentityOnConnect = Config.Bind(Category, "LogIdentityOnConnect", false,
                    "Diagnostic. Logs each joining player's resolved stable id and reports whether a " +
                    "reconnecting player produced the same value. Answered R-021 on 2026-09-11 and is " +
                    "off by default; switch it on only to re-check identity resolution, e.g. after a " +
                    "Valheim update (R-008). IdentityProbe is the only OPTIONAL component gated on this " +
                    "flag - EnvelopeTransport and ModCheckService.Ticker are created either way.");

                // Create the data root so "exists" means something.
                System.IO.Directory.CreateDirectory(StoragePaths.Root);

                // Order matters: MessageValidator must exist before MessageDispatcher takes it,
                // and Messages must be set before the transport can receive and dispatch.
                Events = new EventBus(Log);
                Consent  = new ConsentService();
                // Core's own stores use the "Core" category, so its records live under
                // Root/Core/<type>.
                Locations = new LocationRegistry(
                    new JsonPersistentStore<PersistedLocationRecord>(Category, Log), Log);
                MessageValidator = new MessageValidator(Log);
                Messages = new MessageDispatcher(MessageValidator, Log);
                Players  = new PlayerRegistry(
                    new JsonPersistentStore<PlayerRecord>(Category, Log), Log);

                // Attaching EnvelopeTransport does NOT create any other
                // MonoBehaviour - it registers its RPC listener only once
                // ZRoutedRpc exists (both server and client load).
                Transport = gameObject.AddComponent<EnvelopeTransport>();
                // Initialize only stores the log; RPC registration happens later in
                // EnvelopeTransport.Update once ZRoutedRpc exists.
                Transport.Initialize(Log);

                // --- Server-side client-mod presence check
                RequireClientMods = Config.Bind(Category, "RequireClientMods", false,
                    "Kick linked players whose game does not answer the client-mod " +
                    "presence check (ADR-0024). Unlinked players are never checked " +
                    "(Access's link flow needs zero client changes). Presence, not " +
                    "attestation: a modified client can fake the answer. Default off - " +
                    "enable deliberately.");
                // The "Minimum 1" rule is not enforced here; ModCheckService clamps the grace to
                // at least 60 seconds, so 0 or less still warns and kicks after one minute.
                ModCheckGraceMinutes = Config.Bind(Category, "ModCheckGraceMinutes", 10,
                    "Minutes from link (or first sighting linked) before an unverified " +
                    "client is kicked. Warning event at half grace. Minimum 1.");
                ModCheckRequiredPlugins = Config.Bind(Category, "ModCheckRequiredPlugins",
                    PluginGuid,
                    "Comma-separated plugin GUIDs the client must report (e.g. " +
                    "com.norvetec.core,com.norvetec.guilds). Presence only in v1, " +
                    "no version floors.");
                // Config entries are bound before Init so the service can read them as soon as it
                // starts.
                ModCheck.ModCheckService.Init(Log);
                gameObject.AddComponent<ModCheck.ModCheckService.Ticker>();

                ForceServerConfig = Config.Bind(Category, "ForceServerConfig", true,
                    "Push every Norvetec plugin's server-side config values onto each connecting client, overriding that client's own copy in memory (never touches its .cfg file on disk). Closes the class of self-buff where a player hand-edits their own client config for a client-resolved value (e.g. Balance's stamina/carry/sail multipliers). Default on - this is the project's intended baseline behavior, not a per-server opt-in; leave on unless deliberately testing a local override.");
                ConfigSync.ConfigSyncService.Init(Log);
                gameObject.AddComponent<ConfigSync.ConfigSyncService.Ticker>();

                // Set only after every service and ticker is in place, so IsReady true means the
                // whole surface is usable.
                IsReady = true;
                Log.LogInfo(string.Format("[Core] {0} v{1} ready. Data root: {2}",
                    PluginName, PluginVersion, StoragePaths.Root));

                // --- The only OPTIONAL (diagnostic-only) component.
                // Unlike EnvelopeTransport and ModCheckService.Ticker
                // (created unconditionally above) IdentityProbe logs
                // per-join identity detail and is switched off by default -
                // see the LogIdentityOnConnect config description above.
                if (LogIdentityOnConnect.Value)
                    gameObject.AddComponent<Norvetec.Core.Diagnostics.IdentityProbe>().Initialize(Log);
            }
            catch (Exception ex)
            {
                // Services assigned before the exception stay set; only IsReady reflects the
                // failure.
                IsReady = false;
                Logger.LogError("[Core] Initialisation FAILED. Dependent plugins will not start: " + ex);
            }
        }
    }
}
