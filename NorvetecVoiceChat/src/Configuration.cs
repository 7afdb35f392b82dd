/*
 * Holds the mod's settings as static BepInEx config entries, which stay null until Bind creates
 * each one with its section, key, default and description, and then copies over any values found
 * in a legacy config file. Other code reads these entries directly, except the voice distance,
 * which is read through EffectiveMaxVoiceDistance so that it is clamped. Bind must run before any
 * entry is read, and the legacy migration runs last inside Bind so that every entry it may look up
 * already exists.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace Norvetec.VoiceChat
{
    public static class Configuration
    {
        /// <summary>
        /// Each of these fields is null until Bind runs; after that, its Value holds what was
        /// loaded from the .cfg file, or the default given in Bind.
        /// </summary>
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<string> MicrophoneDevice;
        public static ConfigEntry<int> SampleRate;
        public static ConfigEntry<float> MicrophoneBoost;
        public static ConfigEntry<float> OutputVolume;
        public static ConfigEntry<float> MaxVoiceDistance;
        /// <summary>
        /// Hard ceiling applied to whatever ends up in MaxVoiceDistance, including a
        /// manually edited .cfg value. Negative values are treated as zero.
        /// </summary>
        public const float MaxVoiceDistanceCeiling = 150f;

        /// <summary>
        /// Clamps the configured distance to the range 0 to MaxVoiceDistanceCeiling. For example,
        /// 500 gives 150, -3 gives 0 and 80 gives 80. Before Bind runs, MaxVoiceDistance is null
        /// and the result is 50, the same value as the bound default.
        /// </summary>
        public static float EffectiveMaxVoiceDistance
        {
            get
            {
                var configured = MaxVoiceDistance != null ? MaxVoiceDistance.Value : 50f;
                if (configured < 0f) return 0f;
                return Mathf.Min(configured, MaxVoiceDistanceCeiling);
            }
        }
        public static ConfigEntry<float> FadeStartDistance;
        public static ConfigEntry<float> JitterBufferPrimeMs;
        public static ConfigEntry<float> JitterBufferMaxMs;
        /// <summary>
        /// Stored as a plain string, so a hand-edited value is accepted here whatever it says; its
        /// meaning depends on the code that reads it.
        /// </summary>
        public static ConfigEntry<string> TransmitMode;
        public static ConfigEntry<KeyboardShortcut> PushToTalkKey;
        public static ConfigEntry<float> VoiceActivationThreshold;
        public static ConfigEntry<KeyboardShortcut> MicUIToggleKey;
        public static ConfigEntry<bool> ShowSpeakingIndicator;
        /// <summary>
        /// One comma-separated string rather than a list, so a mute is added or removed by
        /// rewriting the whole value.
        /// </summary>
        public static ConfigEntry<string> MutedPlayerIDs;

        /// <summary>
        /// Each config.Bind call creates or fetches the entry under the given section and key, and
        /// loads any value already saved in the file over the default. The entries are assigned
        /// before the migration step, which needs them to be registered in config.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            Enabled = config.Bind("VoiceChat", "Enabled", true,
                "Master on/off switch. Disabling stops microphone capture entirely and is safe to toggle at any time.");
            MicrophoneDevice = config.Bind("VoiceChat", "MicrophoneDevice", "",
                "Selected microphone device name. Empty = system default. Prefer the in-game panel (default key F9) over editing this by hand.");
            SampleRate = config.Bind("VoiceChat", "SampleRate", 24000,
                "Capture sample rate in Hz. At 24000Hz (default) with mu-law compression this is ~24KB/s (~192kbps) per direction while actively speaking - trivial for any modern connection, and noticeably clearer than 16000Hz for voice. Raise to 32000/44100 for more clarity still if bandwidth genuinely isn't a concern; drop to 8000/16000 only if it is. Must be one of the receiver's allowed rates (see VoiceNetwork's AllowedSampleRates) or the other side will silently reject your packets.");
            MicrophoneBoost = config.Bind("VoiceChat", "MicrophoneBoost", 1.5f,
                "Multiplier applied to captured mic samples (1.0 = no boost).");
            OutputVolume = config.Bind("VoiceChat", "OutputVolume", 2.0f,
                "Master volume for received voice audio (0.0 to 3.0), applied at playback (clamped 0-8 at point of use).");
            MaxVoiceDistance = config.Bind("VoiceChat", "MaxVoiceDistance", 50f,
                "Maximum distance (meters) at which voice can be heard. Enforced by the receiver on every packet - but read this through Configuration.EffectiveMaxVoiceDistance, never this field's Value directly, so a value above MaxVoiceDistanceCeiling can't be used to hear every voice on the map regardless of real distance.");
            FadeStartDistance = config.Bind("VoiceChat", "FadeStartDistance", 5f,
                "Distance at which voice volume starts to fade toward silence at MaxVoiceDistance.");
            JitterBufferPrimeMs = config.Bind("VoiceChat", "JitterBufferPrimeMs", 60f,
                "How much audio (in ms) to buffer before starting playback on a cold start. Higher = more resistant to early jitter/stutter, at the cost of a little extra latency before you hear the start of someone speaking. Tune this if voice keeps cutting out right as someone starts talking.");
            JitterBufferMaxMs = config.Bind("VoiceChat", "JitterBufferMaxMs", 750f,
                "Maximum backlog (in ms) the playback buffer will hold. A stall-then-burst (packet loss under Valheim's reliable transport) beyond this gets trimmed rather than played back late. Higher = more of a real stall gets played (fewer dropped words) but audio drifts further behind real-time when it happens; lower = snappier catch-up but more gets cut. Tune this if you're losing whole words during bad stretches.");
            TransmitMode = config.Bind("VoiceChat", "TransmitMode", "PushToTalk",
                "How transmission is triggered. One of: PushToTalk (hold PushToTalkKey), Toggle (press PushToTalkKey once to start, again to stop), VoiceActivation (auto-transmit above VoiceActivationThreshold), AlwaysOn (always transmitting while enabled). Prefer the F9 panel over editing this by hand.");
            PushToTalkKey = config.Bind("VoiceChat", "PushToTalkKey",
                new KeyboardShortcut(KeyCode.V),
                "Key used by PushToTalk (hold) and Toggle (press) modes. Rebind from the F9 panel, or edit directly as a key name, optionally with modifiers joined by \" + \" (e.g. \"LeftControl + V\").");
            VoiceActivationThreshold = config.Bind("VoiceChat", "VoiceActivationThreshold", 0.02f,
                "Minimum RMS input level (0-1) to trigger voice activation.");
            MicUIToggleKey = config.Bind("VoiceChat", "MicUIToggleKey",
                new KeyboardShortcut(KeyCode.F9),
                "Key that opens/closes the microphone selection panel. Rebind from the F9 panel itself, or edit directly the same way as PushToTalkKey.");
            ShowSpeakingIndicator = config.Bind("VoiceChat", "ShowSpeakingIndicator", true,
                "Show a speaking marker and name above players whose voice you currently hear.");
            MutedPlayerIDs = config.Bind("VoiceChat", "MutedPlayerIDs", "",
                "Comma-separated player IDs to mute. Prefer the in-game F9 panel over editing this by hand.");

            // This runs after every entry is bound because the legacy lookup only finds keys that
            // config already knows.
            MigrateLegacyConfig(config);
        }

        // Reads the legacy com.proxchat.mod.cfg if it exists and carries its values over into
        // this mod's config once: the carried file is then renamed to com.proxchat.mod.cfg.migrated,
        // so later starts keep the player's own settings. A failure here is logged and ignored
        // rather than stopping the mod from starting.
        private static void MigrateLegacyConfig(ConfigFile config)
        {
            try
            {
                string legacyPath = System.IO.Path.Combine(BepInEx.Paths.ConfigPath,
                    "com.proxchat.mod.cfg");
                // After a successful migration the legacy file is renamed, so on later starts this
                // returns at once.
                if (!System.IO.File.Exists(legacyPath)) return;

                string currentSection = string.Empty;
                int carried = 0;
                foreach (var rawLine in System.IO.File.ReadAllLines(legacyPath))
                {
                    var line = rawLine.Trim();
                    // Blank lines and lines starting with '#' or ';' are comments in the .cfg
                    // format and carry no setting.
                    if (line.Length == 0 || line[0] == '#' || line[0] == ';') continue;
                    if (line[0] == '[' && line[line.Length - 1] == ']')
                    {
                        // A header such as "[General]" sets currentSection to "General" for every
                        // key=value line below it.
                        currentSection = line.Substring(1, line.Length - 2).Trim();
                        continue;
                    }

                    int eq = line.IndexOf('=');
                    // Skips lines with no '=' at all (-1), and lines where '=' comes first (0),
                    // which would give an empty key.
                    if (eq <= 0) continue;
                    var key = line.Substring(0, eq).Trim();
                    var value = line.Substring(eq + 1).Trim();

                    // Strip a trailing " #..." comment from the value.
                    int commentStart = value.IndexOf(" #");
                    // Only a '#' preceded by a space is treated as a comment, so "V # hold to
                    // talk" becomes "V" while a '#' inside a value is kept.
                    if (commentStart >= 0) value = value.Substring(0, commentStart).Trim();

                    // Lookup order: the legacy section and key first, then the key under
                    // "VoiceChat", then a scan by key name alone.
                    // The indexer throws for a pair that is not bound, so each pair is checked first.
                    var entry = config.Keys.Contains(new ConfigDefinition(currentSection, key)) ? config[currentSection, key]
                        : config.Keys.Contains(new ConfigDefinition("VoiceChat", key)) ? config["VoiceChat", key] : null;
                    // The key-only scan is needed when the legacy file used a section name that
                    // matches neither its own section in this mod nor "VoiceChat".
                    if (entry == null)
                    {
                        // Fall back to a key-only scan if the section/key pair doesn't match.
                        foreach (var kv in config)
                        {
                            // The scan takes the first entry in config with a matching key name,
                            // whatever its section.
                            if (kv.Key != null && kv.Key.Key == key)
                            {
                                entry = kv.Value;
                                break;
                            }
                        }
                    }

                    if (entry != null)
                    {
                        try
                        {
                            // SetSerializedValue parses the legacy text into the entry's own type.
                            // A parse failure throws, which affects only this line, and then
                            // carried is not incremented.
                            entry.SetSerializedValue(value);
                            carried++;
                        }
                        catch (System.Exception)
                        {
                            // malformed legacy value - just skip it, keep this mod's default
                        }
                    }
                }

                // Save and rename only when at least one value was applied. If nothing was
                // carried, the legacy file stays in place and is read again on the next start.
                if (carried > 0)
                {
                    config.Save();
                    Plugin.Log.LogInfo($"[VoiceChat] Carried {carried} setting(s) over from the legacy com.proxchat.mod.cfg.");
                    // The overwrite flag replaces any .migrated file left from an earlier run, so
                    // the rename does not throw because that target already exists.
                    System.IO.File.Move(legacyPath, legacyPath + ".migrated", true);
                }
            }
            catch (System.Exception ex)
            {
                // This outer catch covers reading the file, Save and Move. Any of these failing
                // leaves the defaults, or the values already applied, in place, and the mod keeps
                // starting.
                Plugin.Log.LogWarning($"[VoiceChat] Legacy config migration skipped (keeping defaults): {ex.Message}");
            }
        }
    }
}
