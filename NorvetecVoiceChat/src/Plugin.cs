using BepInEx;
using BepInEx.Logging;
using Norvetec.VoiceChat.Audio;
using Norvetec.VoiceChat.Network;
using Norvetec.VoiceChat.UI;

namespace Norvetec.VoiceChat
{
    /// <summary>
    /// Starts proximity voice: binds the settings (migrating the legacy file), then adds the microphone capture,
    /// the playback, the voice network and the F9 panel to the plugin's object and joins them.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "norvetec.voicechat";
        public const string PluginName = "Norvetec.VoiceChat";
        public const string PluginVersion = "0.1.0";

        public static ManualLogSource Log;

        private void Awake()
        {
            // Set first: the config migration logs through it.
            Log = Logger;
            Configuration.Bind(Config);

            var mic = gameObject.AddComponent<MicrophoneCapture>();
            var playback = gameObject.AddComponent<AudioPlaybackManager>();
            var net = gameObject.AddComponent<VoiceNetwork>();
            net.Initialize(mic, playback);
            var ui = gameObject.AddComponent<MicSelectionUI>();
            ui.Initialize(mic);
            ui.SetVoice(net, playback);
            Log.LogInfo("[VoiceChat] Proximity voice started.");
        }

        // True while voice is enabled and this game is in a session with its own character.
        public static bool IsVoiceChatActive()
        {
            return (Configuration.Enabled == null || Configuration.Enabled.Value)
                && ZNet.instance != null && Player.m_localPlayer != null;
        }
    }
}
