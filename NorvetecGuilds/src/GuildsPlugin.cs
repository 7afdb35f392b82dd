/*
 * Boots the guild feature as a BepInEx plugin that needs the Norvetec core plugin. On load it
 * first checks that the core is ready and stops there if not. It then binds every guild setting
 * under one config section and opens the guild stores. Next it wires the guild service's handlers,
 * event subscriptions and patches, attaches two helper components and registers the /guild, /g, /o
 * and /a chat commands. Last, it registers with the mod check and adds a group authorization
 * provider. The settings are public static fields, so other code can read them once this setup has
 * run.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Norvetec.Core;
using Norvetec.Core.Networking;
using Norvetec.Core.Authorization;
using Norvetec.Core.ModCheck;
using Norvetec.Guilds.Data;
using Norvetec.Guilds.UI;

namespace Norvetec.Guilds
{
    /// <summary>
    /// The hard dependency makes BepInEx load the core plugin before this one, and skip this plugin
    /// entirely when the core is absent.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("com.norvetec.core", BepInDependency.DependencyFlags.HardDependency)]
    public class GuildsPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The same GUID and version are passed to ModCheckService at the end of Awake, so changing
        /// either constant changes what that check sees.
        /// </summary>
        public const string PluginGuid = "com.norvetec.guilds";
        public const string PluginName = "Norvetec.Guilds";
        public const string PluginVersion = "0.30.0";
        public const string Category = "Guilds";

        /// <summary>
        /// Stays null until Awake runs, then holds BepInEx's per-plugin logger.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// Each entry stays null if Awake stops early on the core check, so any code that reads
        /// these fields would then meet null.
        /// </summary>
        public static ConfigEntry<int> InviteExpiryMinutes;
        public static ConfigEntry<float> MinHallRadius;
        public static ConfigEntry<float> MaxHallRadius;
        public static ConfigEntry<int> MinHallPieces;
        public static ConfigEntry<bool> GuildMapSharing;
        public static ConfigEntry<bool> PresenceFeed;
        public static ConfigEntry<int> MaxCharterLength;
        public static ConfigEntry<int> MaxAnnouncementLength;
        public static ConfigEntry<string> InfoPanelTheme;
        public static ConfigEntry<int> MaxGuildChatLength;
        public static ConfigEntry<int> GuildChatCooldownSeconds;
        public static ConfigEntry<string> GuildChatColor;
        public static ConfigEntry<string> OfficerChatColor;
        public static ConfigEntry<string> AllianceChatColor;
        public static ConfigEntry<bool> GuildMotdOnLogin;
        public static ConfigEntry<int> TransferExpiryMinutes;
        public static ConfigEntry<bool> HallGreetEnabled;
        public static ConfigEntry<int> HallGreetCooldownSeconds;

        private void Awake()
        {
            // Assigned before the readiness check so the early-exit path below has a logger to
            // report through.
            Log = Logger;

            // On failure nothing below runs: no config, stores, patches, components or commands.
            // The plugin stays loaded but does nothing.
            if (!NorvetecCore.IsReady)
            {
                Log.LogError("[Guilds] Norvetec.Core is present but not initialised. Guilds will not start.");
                return;
            }

            // Bind returns the value already in this plugin's config file for section "Guilds" and
            // that key. If the key is missing, it writes the given default and description.
            InviteExpiryMinutes = Config.Bind(Category, "InviteExpiryMinutes", 10,
                "How long a guild invitation stays open before it auto-expires. Phase prompt Step 5.");
            MinHallRadius = Config.Bind(Category, "MinHallRadius", 5f,
                "Smallest radius accepted by /guild hall register.");
            MaxHallRadius = Config.Bind(Category, "MaxHallRadius", 60f,
                "Largest radius accepted by /guild hall register.");
            MinHallPieces = Config.Bind(Category, "MinHallPieces", 5,
                "Minimum guild-member-built pieces within the radius for /guild hall register. Halls claim real settlements, not empty map. Attribution runs through the world's player history, so offline members' builds count (alt-character builds do not). 0 disables.");
            GuildMapSharing = Config.Bind(Category, "GuildMapSharing", true,
                "Guild members see each other on the minimap (guildmates only), regardless of the vanilla visible toggle. Server-side PlayerList filtering; kill-switch.");
            PresenceFeed = Config.Bind(Category, "PresenceFeed", true,
                "Post 'X came online / went offline' to guild chat (60 s flap debounce). Kill-switch.");
            MaxCharterLength = Config.Bind(Category, "MaxCharterLength", 500,
                "Maximum characters in a guild's charter text.");
            MaxAnnouncementLength = Config.Bind(Category, "MaxAnnouncementLength", 240,
                "Maximum characters in one guild announcement.");
            InfoPanelTheme = Config.Bind(Category, "InfoPanelTheme", "auto",
                "Panel colour theme: auto (dark text on borrowed vanilla art, light text on the flat fallback), light, or dark. Client-side only.");
            MaxGuildChatLength = Config.Bind(Category, "MaxGuildChatLength", 500,
                "Maximum characters in one /g guild-channel message.");
            GuildChatCooldownSeconds = Config.Bind(Category, "GuildChatCooldownSeconds", 1,
                "Minimum seconds between /g messages from one player. Anti-flood; 0 disables.");
            GuildChatColor = Config.Bind(Category, "GuildChatColor", "#7AC74F",
                "Hex colour of the [Guild] channel prefix in chat. Must be #RRGGBB; anything else falls back to the default.");
            OfficerChatColor = Config.Bind(Category, "OfficerChatColor", "#E0A040",
                "Hex colour of the [Officer] channel prefix in chat. Must be #RRGGBB; anything else falls back to the default.");
            AllianceChatColor = Config.Bind(Category, "AllianceChatColor", "#B388EB",
                "Hex colour of the [Alliance] channel prefix in chat. Must be #RRGGBB; anything else falls back to the default.");
            GuildMotdOnLogin = Config.Bind(Category, "GuildMotdOnLogin", true,
                "Show the guild's latest announcement to each member when they connect.");
            TransferExpiryMinutes = Config.Bind(Category, "TransferExpiryMinutes", 10,
                "How long a leadership-transfer offer stays open before it auto-expires.");
            HallGreetEnabled = Config.Bind(Category, "HallGreetEnabled", true,
                "Show an arrival line when a player enters a guild hall's radius.");
            HallGreetCooldownSeconds = Config.Bind(Category, "HallGreetCooldownSeconds", 300,
                "Minimum seconds between hall arrival lines for one player at one hall.");

            // Opened ahead of every GuildService call and patch below.
            GuildStores.Open();

            GuildService.RegisterHandlers();
            // Runs right after the handlers are registered and before the event subscriptions, so
            // the seeding comes first in the startup order.
            GuildService.SeedGroupActivityForAllHalls();
            GuildService.SubscribeGroupDecayVerdict();
            GuildService.SubscribeConnectSync();
            GuildService.SubscribeMotd();
            GuildService.SubscribePresence();
            GuildService.SubscribeBanCleanup();
            GuildService.SubscribeRelayInbound();
            // The chat, input, map and chest patches are applied in one block, after all
            // subscriptions are in place.
            GuildService.ApplyChatTagPatch();
            GuildInfoPanel.ApplyTakeInputPatch();
            GuildInfoPanel.ApplyChatEnterPatch();
            GuildService.ApplyMapSharePatch();
            GuildService.ApplyChestGuardPatch();
            // Both helper components sit on the plugin's own GameObject, so Unity runs them only
            // while that object is alive.
            gameObject.AddComponent<GuildService.HallGreeter>();
            // The MotdBuffer component is stored in a static field on GuildService so service code
            // can reach the instance.
            GuildService.MotdBufferInstance = gameObject.AddComponent<GuildService.MotdBuffer>();

            // The command name is given without its slash. The second argument is the help line,
            // and the third is the handler that gets the typed command.
            ClientCommands.Register("guild",
                "/guild create|invite|accept|decline|leave|kick|promote|demote|info|list|who|transfer|charter|announce|hall|disband - see /guild help",
                GuildService.HandleGuildCommand);
            ClientCommands.Register("g", "Send a message to your guild (/g <text>).",
                GuildService.HandleGuildChatCommand);
            ClientCommands.Register("o", "Send a message to your guild's officers (/o <text>).",
                GuildService.HandleOfficerChatCommand);
            // The help text says alliance chat works only in game.
            ClientCommands.Register("a", "Send a message to your guild and its allies (/a <text>, game only).",
                GuildService.HandleAllianceChatCommand);

            // Reports this plugin's GUID and version to the core's mod check service.
            ModCheckService.RegisterClientPlugin(PluginGuid, PluginVersion);
            // Lets the core ask guild data about group membership through a new
            // GuildAuthorizationProvider.
            NorvetecCore.RegisterGroupAuthorizationProvider(new GuildAuthorizationProvider());
            // Logged only when every step above has finished without throwing.
            Log.LogInfo($"[Guilds] {PluginName} v{PluginVersion} ready. Full Phase 2 command set is live.");
        }
    }
}
