/*
 * Starts the admin toolkit as a BepInEx plugin that depends on the core library. On Awake it
 * stores the logger in a static field that AdminService reads. Only if the core reports ready does
 * it initialise the service and register the "admin" chat command, which routes to
 * AdminService.HandleAdminCommand.
 */
using BepInEx;
using BepInEx.Logging;
using Norvetec.Core;
using Norvetec.Core.Networking;

namespace Norvetec.Admin
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("com.norvetec.core")]
    public class AdminPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.norvetec.admin";
        public const string PluginName = "Norvetec.Admin";
        public const string PluginVersion = "0.1.4";
        public const string Category = "Admin";

        internal static ManualLogSource Log;

        private void Awake()
        {
            Log = base.Logger;

            // When the core is not ready, nothing is registered, so this session has neither the
            // command nor any admin message handlers.
            if (!NorvetecCore.IsReady)
            {
                Log.LogError("[Admin] Norvetec.Core is present but not initialised. Admin will not start.");
                return;
            }

            AdminService.Init();
            ClientCommands.Register("admin", AdminService.CommandHelpText, AdminService.HandleAdminCommand);

            Log.LogInfo("[Admin] " + PluginName + " v" + PluginVersion + " ready. Tiered toolkit (Jarl/Hersir/Skald): "
                + "freecam+spectate (Skald+), debugmode+teleport (Hersir+), destroy (Jarl+). "
                + "Achievement-safe - calls Player's real methods directly, never through vanilla's "
                + "cheat-gated console commands.");
        }
    }
}
