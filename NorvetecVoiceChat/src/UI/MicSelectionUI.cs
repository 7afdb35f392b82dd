/*
 * Draws a Unity IMGUI overlay for proximity voice chat: a small status card near the bottom-right
 * corner, name plates over other players the playback side reports as speaking, and a draggable
 * settings window shown while the static PanelOpen flag is set. Initialize supplies the microphone
 * capture and SetVoice supplies the network and playback objects; each drawing path skips the
 * parts whose object is still null. Update handles key rebinding, the panel hotkey and a per-frame
 * capture refresh. OnGUI builds styles once, then draws everything inside one try block so a
 * failure is only logged. Panel edits are written straight to BepInEx config entries and saved,
 * and OnDestroy destroys the textures made here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using HarmonyLib;
using Norvetec.VoiceChat.Audio;
using Norvetec.VoiceChat.Network;
using UnityEngine;

namespace Norvetec.VoiceChat.UI
{
    // In-game microphone panel + always-on status widget.
    // Toggle with the configured MicUIToggleKey (default F9).
    //
    // Rendering is wrapped in OnGUI so a UI failure can never take down the game.
    public class MicSelectionUI : MonoBehaviour
    {
        /// <summary>
        /// Fixed id passed to GUI.Window; IMGUI uses it to tell this window apart, so it must not
        /// clash with another window id drawn in the same frame.
        /// </summary>
        private const int WindowId = 0x50584348; // "PXCH"

        // Medieval "old world" palette - warm parchment tones with a single
        // muted green reserved for speaking states and a muted red for "no mic".
        private static readonly Color CrateBg      = new Color32(38, 34, 29, 238);   // panel crate (matches button tone)
        private static readonly Color PanelEdge    = new Color32(15, 12, 10, 255);   // dark panel border / widget rules
        private static readonly Color LineDim      = new Color32(74, 66, 56, 255);   // divider / input rules
        private static readonly Color ButtonGilt   = new Color32(168, 118, 52, 255); // button border
        private static readonly Color ButtonGiltBright = new Color32(222, 162, 80, 255); // hover border + medallion rim
        private static readonly Color GoldTitle    = new Color32(240, 172, 64, 255); // title / headers
        private static readonly Color Parchment    = new Color32(226, 221, 211, 255); // primary text
        private static readonly Color DimParchment = new Color32(160, 152, 135, 255); // secondary text
        private static readonly Color SpeakerName  = new Color32(235, 195, 120, 255); // world-space name plate, gold over parchment
        private static readonly Color MutedRed     = new Color32(205, 120, 105, 255); // error / no-mic
        private static readonly Color SpeakGreen   = new Color32(140, 190, 130, 255); // "you are transmitting"
        private static readonly Color ButtonBg     = new Color32(46, 41, 35, 255);   // button face at rest
        private static readonly Color ButtonHover  = new Color32(66, 57, 44, 255);   // button face (hover)
        private static readonly Color ButtonPress  = new Color32(30, 26, 22, 255);   // button face (active)
        /// <summary>
        /// Drawn over TrackDark in the status widget's level strip; its width is the clamped mic
        /// level.
        /// </summary>
        private static readonly Color LevelGold    = new Color32(225, 170, 80, 255); // mic-level meter
        private static readonly Color TrackDark    = new Color32(12, 9, 7, 220);     // meter track

        /// <summary>
        /// Static, so every instance and any outside code share one open state through the
        /// _panelOpen property below; OnDestroy sets it back to false.
        /// </summary>
        public static bool PanelOpen;

        private MicrophoneCapture _micCapture;
        private VoiceNetwork _net;
        private AudioPlaybackManager _playback;
        /// <summary>
        /// Frame for which _indSpeaking and _indPlayers were last fetched; -1 forces a fetch on the
        /// first draw, because Time.frameCount is never negative.
        /// </summary>
        private int _indFrame = -1;
        private HashSet<long> _indSpeaking;
        private List<Player> _indPlayers;
        /// <summary>
        /// Every texture BuildStyles creates is added here, because the GUIStyles only reference
        /// them and OnDestroy must destroy them.
        /// </summary>
        private readonly List<Texture2D> _styleOwnedTextures = new List<Texture2D>();

        /// <summary>
        /// Same per-frame caching as _indFrame, used for the mute list snapshot and for the device
        /// list.
        /// </summary>
        private int _muteFrame = -1;
        private Dictionary<long, string> _muteKnownCache;
        private int _devicesFrame = -1;
        private string[] _devicesCache = new string[0];

        /// <summary>
        /// Device names from the last RefreshDeviceList; kept as an empty array rather than null so
        /// Length and string.Join always work.
        /// </summary>
        private string[] _devices = new string[0];
        /// <summary>
        /// Window position and size; GUI.Window returns the dragged rect, which OnGUI stores back
        /// here on each call.
        /// </summary>
        private Rect _windowRect = new Rect(20, 20, 430, 560);
        private bool _panelOpen { get { return PanelOpen; } set { PanelOpen = value; } }
        private Vector2 _scrollPos;
        private Vector2 _muteScroll;
        private Vector2 _panelScroll;
        private Camera _cam;

        /// <summary>
        /// Which config key, if any, the next key press will be bound to; None means no capture is
        /// running.
        /// </summary>
        private enum RebindTarget { None, PushToTalk, MicUIToggle }
        private RebindTarget _rebinding = RebindTarget.None;

        // IMGUI styles (lazily built inside OnGUI)
        private GUIStyle _windowStyle, _buttonStyle, _toggleStyle, _labelStyle;
        private GUIStyle _headerStyle, _smallStyle, _dimStyle, _errorStyle, _nameStyle;
        /// <summary>
        /// Either flag stops InitStyles from running again; after a failure the default-skin copies
        /// stay in use.
        /// </summary>
        private bool _stylesReady;
        private Texture2D _okTex, _idleTex, _speakTex;
        private Texture2D _speakerTex, _medalTex;
        /// <summary>
        /// _speakerTried makes EnsureSpeakerIcon try the resource at most once, even when that load
        /// returned null.
        /// </summary>
        private bool _speakerTried, _stylesFailed;

        /// <summary>
        /// Stores the capture, fills the device list and tries the speaker icon once; until this
        /// runs, the status widget draws nothing and the panel's capture lines are skipped.
        /// </summary>
        public void Initialize(MicrophoneCapture micCapture)
        {
            _micCapture = micCapture;
            RefreshDeviceList();
            EnsureSpeakerIcon();
        }

        /// <summary>
        /// Without _net the packet statistics are hidden; without _playback the speaking indicators
        /// and mute list are skipped.
        /// </summary>
        public void SetVoice(VoiceNetwork net, AudioPlaybackManager playback)
        {
            _net = net;
            _playback = playback;
        }

        /// <summary>
        /// Polls every supported key for a press this frame and binds the first one to the chosen
        /// entry as a single-key shortcut, then saves and ends the capture. Any exception also ends
        /// it, so the panel never stays stuck on "Press any key".
        /// </summary>
        private void UpdateRebindCapture()
        {
            if (_rebinding == RebindTarget.None) return;

            try
            {
                // Escape cancels and leaves the existing binding unchanged.
                if (BepInEx.UnityInput.Current.GetKeyDown(KeyCode.Escape))
                {
                    _rebinding = RebindTarget.None;
                    return;
                }

                foreach (var key in BepInEx.UnityInput.Current.SupportedKeyCodes)
                {
                    // Escape is left out because it is handled above as cancel, so it can never
                    // become a binding; the mouse buttons (Mouse0 to Mouse6) are left out so a click on
                    // the panel, such as Rebind again to cancel, reaches the panel instead.
                    if (key == KeyCode.None || key == KeyCode.Escape || (key >= KeyCode.Mouse0 && key <= KeyCode.Mouse6)) continue;
                    if (!BepInEx.UnityInput.Current.GetKeyDown(key)) continue;

                    // Built from the key alone, so the new binding never carries modifier keys.
                    var shortcut = new KeyboardShortcut(key);
                    // Any target other than PushToTalk means the panel toggle key.
                    var target = _rebinding == RebindTarget.PushToTalk ? Configuration.PushToTalkKey : Configuration.MicUIToggleKey;
                    // A failed save is ignored; the new value still holds in memory for this
                    // session.
                    if (target != null) { target.Value = shortcut; try { target.ConfigFile.Save(); } catch (Exception) { } }
                    // Only the first pressed key, in SupportedKeyCodes order, is used when several
                    // go down in the same frame.
                    _rebinding = RebindTarget.None;
                    break;
                }
            }
            catch (Exception) { _rebinding = RebindTarget.None; }
        }

        // Toggles the panel on the configured UI shortcut and refreshes the
        // capture's config every frame.
        private void Update()
        {
            // The rebind capture runs before the toggle check, and the toggle is ignored in any
            // frame that began rebinding, so the key just pressed for a new binding does not also
            // open or close the panel.
            bool wasRebinding = _rebinding != RebindTarget.None;
            // wasRebinding was read before this call, so a frame in which the capture finishes
            // still counts as rebinding.
            UpdateRebindCapture();

            try
            {
                if (!wasRebinding && Configuration.MicUIToggleKey != null)
                {
                    // Never open the panel while the player is typing in the
                    // console, a text input, the pause menu, or their inventory.
                    if (Configuration.MicUIToggleKey.Value.IsDown() && !IsTypingBlocked())
                    {
                        // Flips the shared static flag, so OnGUI starts or stops drawing the
                        // window this frame.
                        _panelOpen = !_panelOpen;
                    }
                }
            }
            catch (Exception) { }

            try
            {
                if (_micCapture != null)
                {
                    // Runs every frame, after the toggle check; any exception from the capture is
                    // swallowed so Update never throws.
                    _micCapture.RefreshFromConfig();
                }
            }
            catch (Exception) { }
        }

        // True while the player is typing somewhere in the game, or has a
        // modal UI open. Used to stop the panel hotkey stealing keystrokes.
        private static bool IsTypingBlocked()
        {
            // Any exception from the game's UI checks is treated as blocked, so the hotkey does
            // nothing when visibility cannot be read.
            try
            {
                if (Console.IsVisible()) return true;
                if (TextInput.IsVisible()) return true;
                if (Menu.IsVisible()) return true;
                if (InventoryGui.IsVisible()) return true;
            }
            catch (Exception) { return true; }
            return false;
        }

        /// <summary>
        /// Unity calls this several times per frame, once per IMGUI event such as layout and
        /// repaint. Styles must exist before any draw call, because the widgets and the panel read
        /// the style fields.
        /// </summary>
        private void OnGUI()
        {
            try
            {
                InitStyles();
                DrawStatusWidget();
                DrawSpeakingIndicators();
                if (_panelOpen)
                {
                    // GUI.Window calls DrawPanel as the window body; storing the returned rect
                    // keeps the position the player dragged to.
                    _windowRect = GUI.Window(WindowId, _windowRect, DrawPanel, "Proximity Voice Chat", _windowStyle);
                }
            }
            catch (Exception ex)
            {
                // The modulo limits the warning to frames 1, 601, 1201 and so on, roughly once
                // every ten seconds at 60 fps, instead of once per event.
                if (Plugin.Log != null && Time.frameCount % 600 == 1)
                {
                    Plugin.Log.LogWarning("[ProxChat] UI render failed (IMGUI may be stripped): " + ex.Message);
                }
            }
            finally
            {
                // Restored even after a throw, so a tint or a disabled state left mid-draw does
                // not leak into later IMGUI drawing.
                GUI.color = Color.white;
                GUI.enabled = true;
            }
        }

        // Always-visible "am I on the air?" widget in the bottom-right corner.
        private void DrawStatusWidget()
        {
            // Without a capture there is nothing to report, so no card is drawn.
            if (_micCapture == null) return;

            EnsureIndicatorTextures();

            // The card sits 12 px in from the right edge; on a 1920x1080 screen x is 1700 and y is
            // 984, and the backing card starts 5 px up and left of that.
            float w = 208f, h = 30f;
            float x = Screen.width - w - 12;
            float y = Screen.height - 96f;

            // Backing card with thin dark rules along its top and bottom.
            GUI.color = CrateBg;
            GUI.DrawTexture(new Rect(x - 5, y - 5, w, h), Texture2D.whiteTexture);
            GUI.color = PanelEdge;
            GUI.DrawTexture(new Rect(x - 5, y - 5, w, 1), Texture2D.whiteTexture);
            // The bottom rule at y + 24 is 29 px below the card top at y - 5, which is the card's
            // last row since h is 30.
            GUI.DrawTexture(new Rect(x - 5, y + 24, w, 1), Texture2D.whiteTexture);
            GUI.color = Color.white;

            // Only used for the plain 20x20 square when not speaking or when the speaker icon
            // failed to load.
            Texture2D tex = _micCapture.IsSpeaking ? _okTex : _idleTex;

            string label;
            Color labelColor;
            if (_micCapture.IsSpeaking)
            {
                EnsureSpeakerIcon();
                if (_speakerTex != null)
                {
                    // The glyph is fitted into a 22x20 box centered 10 px in from the card's
                    // content corner, keeping the image's own aspect.
                    Rect spk = FitAspect(x + 10, y + 10, 22f, 20f, _speakerTex.width, _speakerTex.height);
                    // The medallion is drawn 2 px larger on every side behind the glyph, so it
                    // shows as a rim.
                    GUI.DrawTexture(new Rect(spk.x - 2, spk.y - 2, spk.width + 4, spk.height + 4), _medalTex);
                    GUI.DrawTexture(spk, _speakerTex);
                }
                else
                {
                    GUI.DrawTexture(new Rect(x, y, 20, 20), tex);
                }
            }
            else
            {
                GUI.DrawTexture(new Rect(x, y, 20, 20), tex);
            }

            // Label priority is voice disabled, then no capture, then transmitting, then the idle
            // hint; a missing Enabled entry counts as enabled here.
            if (Configuration.Enabled != null && !Configuration.Enabled.Value)
            {
                label = "Voice OFF";
                labelColor = DimParchment;
            }
            else if (!_micCapture.IsCapturing)
            {
                label = "No Mic";
                labelColor = MutedRed;
            }
            else if (_micCapture.IsSpeaking)
            {
                label = "Transmitting";
                labelColor = SpeakGreen;
            }
            else
            {
                // The hint shows the configured key; "F9" is only the text used when the entry is
                // missing.
                var hotkeyName = Configuration.MicUIToggleKey != null ? Configuration.MicUIToggleKey.Value.ToString() : "F9";
                label = "Mic  [" + hotkeyName + "] panel";
                labelColor = DimParchment;
            }
            // _smallStyle is shared by other labels, so its colour is set just for this label and
            // reset to Parchment right after.
            _smallStyle.normal.textColor = labelColor;
            GUI.Label(new Rect(x + 25, y, 178, 20), label, _smallStyle);
            _smallStyle.normal.textColor = Parchment;

            // Live level strip - a dark track with the gold level drawn over it.
            if (_micCapture.IsCapturing)
            {
                // The level is multiplied by 10 and clamped, so 0.05 fills half the strip (99 of
                // 198 px) and anything at or above 0.1 fills it fully.
                float level = Mathf.Clamp01(_micCapture.CurrentLevel * 10f);
                GUI.color = TrackDark;
                GUI.DrawTexture(new Rect(x, y + 22, 198, 4), Texture2D.whiteTexture);
                GUI.color = LevelGold;
                GUI.DrawTexture(new Rect(x, y + 22, 198 * level, 4), Texture2D.whiteTexture);
                GUI.color = Color.white;
            }
        }

        // Float a live name plate + speaker emblem over the head of each player
        // currently heard by this client. Only players the playback side reports
        // as speaking are marked; no extra range check is done here.
        private void DrawSpeakingIndicators()
        {
            // Each early return below means no plates are drawn: no playback, the indicator option
            // turned off, or voice chat inactive.
            if (_playback == null) return;
            if (Configuration.ShowSpeakingIndicator != null &&
                !Configuration.ShowSpeakingIndicator.Value) return;
            if (!Plugin.IsVoiceChatActive()) return;

            // The camera is cached; Unity's null check is also true for a destroyed camera, so a
            // new Camera.main is looked up after that.
            var cam = _cam;
            if (cam == null)
            {
                try { cam = Camera.main; } catch (Exception) { return; }
                if (cam == null) return;
                _cam = cam;
            }

            // Cache the speaking set + player list per frame: OnGUI runs several
            // passes per frame, and both calls allocate.
            if (_indFrame != Time.frameCount)
            {
                _indFrame = Time.frameCount;
                try { _indSpeaking = _playback.GetSpeakingPlayers(); } catch (Exception) { _indSpeaking = null; }
                try { _indPlayers = Player.GetAllPlayers(); } catch (Exception) { _indPlayers = null; }
            }
            var speaking = _indSpeaking;
            // With nobody speaking the method returns before any texture work or player loop.
            if (speaking == null || speaking.Count == 0) return;

            var players = _indPlayers;
            if (players == null) return;

            EnsureIndicatorTextures();

            foreach (var other in players)
            {
                // The local player is skipped; their own state is shown by the status widget
                // instead.
                if (other == null || other == Player.m_localPlayer) continue;
                long otherId;
                try { otherId = other.GetPlayerID(); } catch (Exception) { continue; }
                if (!speaking.Contains(otherId)) continue;

                Vector3 head;
                // The plate is anchored half a world unit above the head point.
                try { head = other.GetHeadPoint() + Vector3.up * 0.5f; } catch (Exception) { continue; }

                Vector3 screenPoint = cam.WorldToScreenPoint(head);
                // A negative z means the point is behind the camera, where the projected x and y
                // would place a plate at a mirrored spot.
                if (screenPoint.z < 0f) continue;

                // Screen coordinates grow upward while GUI coordinates grow downward, so y is
                // flipped.
                float screenY = Screen.height - screenPoint.y;

                // Speaker emblem sits just above the player's head point.
                float markerSize = 12f;
                EnsureSpeakerIcon();
                if (_speakerTex != null)
                {
                    // The emblem is fitted into a 26x16 box centered 10 px above the projected
                    // head point.
                    Rect spk = FitAspect(screenPoint.x, screenY - 10f, 26f, 16f, _speakerTex.width, _speakerTex.height);
                    GUI.DrawTexture(new Rect(spk.x - 2, spk.y - 2, spk.width + 4, spk.height + 4), _medalTex);
                    GUI.DrawTexture(spk, _speakerTex);
                }
                else
                {
                    // Fallback marker: a 12 px square centered horizontally, its bottom 4 px above
                    // the head point.
                    GUI.DrawTexture(new Rect(screenPoint.x - markerSize / 2f, screenY - markerSize - 4f, markerSize, markerSize), _speakTex);
                }

                string name;
                try { name = SanitizeForDisplay(other.GetPlayerName()); } catch (Exception) { name = "?"; }
                Vector2 size = _nameStyle.CalcSize(new GUIContent(name));
                // The name is centered horizontally and placed above the marker; markerSize is
                // used for spacing even when the emblem is drawn.
                var nameRect = new Rect(screenPoint.x - size.x / 2f, screenY - markerSize - size.y - 8f, size.x, size.y);

                // Dark drop-behind so the name plate reads against
                // bright sky, water and torch glow.
                GUI.color = CrateBg;
                // The backing is 4 px wider on each side and 1 px taller above and below the text.
                GUI.DrawTexture(new Rect(nameRect.x - 4, nameRect.y - 1, nameRect.width + 8, nameRect.height + 2), Texture2D.whiteTexture);
                GUI.color = Color.white;

                GUI.Label(nameRect, name, _nameStyle);
            }
        }

        // Scrollable settings sections with the action buttons, plus a Close button.
        private void DrawPanel(int id)
        {
            // The sections and the action buttons scroll together; Close sits outside the scroll
            // view, so it stays visible however far the panel is scrolled.
            GUILayout.BeginVertical();

            _panelScroll = GUILayout.BeginScrollView(_panelScroll);
            DrawEnabledSection();
            DrawSeparator();

            DrawDeviceSection();
            DrawSeparator();

            DrawVoiceSection();
            DrawSeparator();

            DrawDiagnosticsSection();

            GUILayout.Space(6f);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Refresh devices", _buttonStyle))
            {
                RefreshDeviceList();
            }

            if (GUILayout.Button("Restart mic", _buttonStyle))
            {
                // Restarts on the configured device, or "" when the entry is missing, then rereads
                // the device list; a failure is logged and the panel keeps drawing.
                try { if (_micCapture != null) { string name = Configuration.MicrophoneDevice != null ? Configuration.MicrophoneDevice.Value : ""; _micCapture.RestartCapture(name); RefreshDeviceList(); } } catch (Exception ex) { if (Plugin.Log != null) { Plugin.Log.LogWarning("[ProxChat] Manual mic restart failed: " + ex.Message); } }
            }
            
            if (GUILayout.Button("Dump to log", _buttonStyle))
            {
                DumpDiagnosticsToLog();
            }
            GUILayout.EndHorizontal();
            GUILayout.EndScrollView();

            if (GUILayout.Button("Close", _buttonStyle))
            {
                _panelOpen = false;
            }

            GUILayout.EndVertical();
            // Called last with no rect, so the whole window can be dragged while controls drawn
            // above still take their own clicks first.
            GUI.DragWindow();
        }

        // ---- layout helpers ----

        private void DrawSeparator()
        {
            GUILayout.Space(4);
            GUI.color = LineDim;
            // A 1 px tall box stretched to full width, tinted by GUI.color, acts as the divider
            // line.
            GUILayout.Box(GUIContent.none, GUILayout.Height(1), GUILayout.ExpandWidth(true));
            GUI.color = Color.white;
            GUILayout.Space(4);
        }

        private void DrawEnabledSection()
        {
            // Unlike the status widget, a missing Enabled entry shows unchecked here, and clicking
            // it changes nothing because the write needs the entry.
            bool enabled = Configuration.Enabled != null && Configuration.Enabled.Value;
            bool next = GUILayout.Toggle(enabled, " Voice chat enabled", _toggleStyle);
            if (next != enabled && Configuration.Enabled != null)
            {
                Configuration.Enabled.Value = next;
                try { Configuration.Enabled.ConfigFile.Save(); } catch (Exception) { }
                // Refreshing immediately lets the capture react this event instead of waiting for
                // the next Update.
                if (_micCapture != null) _micCapture.RefreshFromConfig();
            }

            // Live diagnostic line so the mic state is visible without hunting.
            if (_micCapture != null && !string.IsNullOrEmpty(_micCapture.LastError))
            {
                // A stored error takes precedence over the live capture line.
                GUILayout.Label("Status: " + _micCapture.LastError, _errorStyle);
            }
            else if (_micCapture != null && _micCapture.IsCapturing)
            {
                GUILayout.Label(string.Format(
                    "Capturing: {0} @ {1}Hz   level {2:F3}   speaking {3}",
                    _micCapture.ActiveDeviceName, _micCapture.ActiveSampleRate,
                    _micCapture.CurrentLevel, _micCapture.IsSpeaking ? "yes" : "no"),
                    _smallStyle);
            }

            // Preview of the embedded speaker glyph, so it can be checked even
            // when no nearby player is speaking.
            if (_speakerTex != null)
            {
                GUILayout.Label("Speaker art:", _dimStyle);
                // Reserves a 64x38 layout cell that does not stretch, then fits the glyph centered
                // inside it.
                Rect box = GUILayoutUtility.GetRect(64, 38, GUILayout.ExpandWidth(false));
                Rect fit = FitAspect(box.center.x, box.center.y, 64, 38, _speakerTex.width, _speakerTex.height);
                GUI.DrawTexture(new Rect(fit.x - 2, fit.y - 2, fit.width + 4, fit.height + 4), _medalTex);
                GUI.DrawTexture(fit, _speakerTex);
            }
            else if (_speakerTried)
            {
                // The load was attempted and returned null, so the plain square markers are in
                // use.
                GUILayout.Label("Speaker art: missing - fallback squares active.", _dimStyle);
            }
        }

        private void DrawDeviceSection()
        {
            GUILayout.Label("Microphone", _headerStyle);

            // An empty device name means the system default microphone.
            string current = Configuration.MicrophoneDevice != null ? Configuration.MicrophoneDevice.Value : "";

            _scrollPos = GUILayout.BeginScrollView(_scrollPos, GUILayout.Height(104));

            bool isDefault = string.IsNullOrEmpty(current);
            // Toggle returns the new checked state; requiring !isDefault means only a change from
            // unchecked to checked acts, so clicking the already-checked default does nothing.
            if (GUILayout.Toggle(isDefault, " (system default)", _toggleStyle) && !isDefault)
            {
                SelectDevice("");
            }

            // Snapshot taken once per frame, so every IMGUI event in a frame walks the same list
            // even if RefreshDeviceList replaces _devices partway through; the new list shows from
            // the next frame.
            if (_devicesFrame != Time.frameCount) { _devicesFrame = Time.frameCount; _devicesCache = _devices; }
            var list = _devicesCache;
            if (list.Length == 0)
            {
                GUILayout.Label("No input devices reported by Unity.", _dimStyle);
            }
            else
            {
                foreach (var d in list)
                {
                    // A device only shows as picked when a specific device is configured and its
                    // name matches exactly.
                    bool picked = !isDefault && d == current;
                    // Same rule as the default entry: selecting a device acts, and unchecking the
                    // picked one does nothing.
                    if (GUILayout.Toggle(picked, " " + d, _toggleStyle) && !picked)
                    {
                        SelectDevice(d);
                    }
                }
            }

            GUILayout.EndScrollView();
            
            DrawTransmitModeSection();
        }

        private void DrawTransmitModeSection()
        {
            // Fallback texts used when the config entries are missing.
            var mode = Configuration.TransmitMode != null ? Configuration.TransmitMode.Value : "PushToTalk";
            var pttKey = Configuration.PushToTalkKey != null ? Configuration.PushToTalkKey.Value.ToString() : "V";

            GUILayout.Space(4);
            GUILayout.Label("Transmit mode", _headerStyle);

            // The four toggles act as a radio group: any change of a toggle's state calls
            // SetTransmitMode with that mode, and since that is a no-op for the current mode,
            // clicking the selected entry leaves it selected.
            if (GUILayout.Toggle(mode == "PushToTalk", $" Push-to-talk (hold [{pttKey}])", _toggleStyle) != (mode == "PushToTalk"))
                SetTransmitMode("PushToTalk");
            if (GUILayout.Toggle(mode == "Toggle", $" Toggle (press [{pttKey}] to start/stop)", _toggleStyle) != (mode == "Toggle"))
                SetTransmitMode("Toggle");
            if (GUILayout.Toggle(mode == "VoiceActivation", " Voice activation (auto)", _toggleStyle) != (mode == "VoiceActivation"))
                SetTransmitMode("VoiceActivation");
            if (GUILayout.Toggle(mode == "AlwaysOn", " Always on", _toggleStyle) != (mode == "AlwaysOn"))
                SetTransmitMode("AlwaysOn");

            // ---- structured control: key binds and sliders, not text boxes ----
            GUILayout.BeginHorizontal();
            GUILayout.Label($"Push-to-talk key: [{pttKey}]", _dimStyle);
            // The button starts capture for this key or, if it is already waiting for this key,
            // cancels it; choosing the other Rebind switches the target.
            if (GUILayout.Button(_rebinding == RebindTarget.PushToTalk ? "Press any key... (Esc)" : "Rebind", _buttonStyle))
                _rebinding = _rebinding == RebindTarget.PushToTalk ? RebindTarget.None : RebindTarget.PushToTalk;
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            var micKey = Configuration.MicUIToggleKey != null ? Configuration.MicUIToggleKey.Value.ToString() : "F9";
            GUILayout.Label($"Panel toggle key: [{micKey}]", _dimStyle);
            if (GUILayout.Button(_rebinding == RebindTarget.MicUIToggle ? "Press any key... (Esc)" : "Rebind", _buttonStyle))
                _rebinding = _rebinding == RebindTarget.MicUIToggle ? RebindTarget.None : RebindTarget.MicUIToggle;
            GUILayout.EndHorizontal();

            // Explains what the current mode means and whether a toggle press
            // actually registered.
            string modeHelp;
            Color modeHelpTint = DimParchment;
            // In Toggle mode the help line shows the capture's live toggle state, tinted green
            // while on.
            if (mode == "Toggle" && _micCapture != null)
            {
                modeHelp = _micCapture.ToggleActive ? "Currently: ON (transmitting)" : "Currently: off";
                if (_micCapture.ToggleActive) modeHelpTint = SpeakGreen; // speaking -> muted sage accent, not a garish green
            }
            else if (mode == "AlwaysOn") { modeHelp = "Always transmitting while voice chat is enabled."; }
            else if (mode == "VoiceActivation") { modeHelp = "Transmits automatically once your level crosses the threshold below."; }
            else { modeHelp = $"Hold [{pttKey}] to transmit."; }
            _smallStyle.normal.textColor = modeHelpTint;
            GUILayout.Label(modeHelp, _smallStyle);
            _smallStyle.normal.textColor = Parchment;

            bool vadMode = mode == "VoiceActivation";
            // 0.02 is only the displayed value when the entry is missing.
            float thr = Configuration.VoiceActivationThreshold != null ? Configuration.VoiceActivationThreshold.Value : 0.02f;
            GUILayout.Label(vadMode
                ? $"Threshold: {thr:F3}   current level: {(_micCapture != null ? _micCapture.CurrentLevel : 0f):F3}"
                : $"(Threshold: {thr:F3} - only used in Voice activation mode)", _dimStyle);
            float nextThr = thr;
            // Outside voice activation the slider is drawn disabled so it cannot change; finally
            // restores GUI.enabled even if the slider throws.
            GUI.enabled = vadMode;
            try { nextThr = GUILayout.HorizontalSlider(thr, 0.001f, 0.3f); }
            finally { GUI.enabled = true; }
            // Only a change of more than 0.0001 within the 0.001 to 0.3 slider range is written
            // and saved, so drawing the slider with no drag never saves.
            if (vadMode && Mathf.Abs(nextThr - thr) > 0.0001f && Configuration.VoiceActivationThreshold != null)
            {
                Configuration.VoiceActivationThreshold.Value = nextThr;
                try { Configuration.VoiceActivationThreshold.ConfigFile.Save(); } catch (Exception) { }
            }
        }

        /// <summary>
        /// Does nothing when the entry is missing or already holds the mode, so no save happens for
        /// an unchanged value.
        /// </summary>
        private static void SetTransmitMode(string mode)
        {
            if (Configuration.TransmitMode == null) return;
            if (Configuration.TransmitMode.Value == mode) return;

            Configuration.TransmitMode.Value = mode;
            try { Configuration.TransmitMode.ConfigFile.Save(); }
            catch (Exception) { }
        }

        private void DrawVoiceSection()
        {
            GUILayout.Label("Voice network", _headerStyle);

            string role;
            try
            {
                if (ZNet.instance == null) role = "Not in a session.";
                else
                {
                    // "ready" only means the routed RPC instance exists.
                    role = (ZNet.instance.IsServer() ? "Hosting" : "Connected") + "    relay " + (ZRoutedRpc.instance != null ? "ready" : "waiting");
                }
            }
            catch (Exception)
            {
                role = "Session state unknown.";
            }
            GUILayout.Label(role, _smallStyle);

            if (_net != null)
            {
                // The last "bad" count adds invalid packets and packets from this client itself.
                GUILayout.Label(string.Format(
                    "Sent {0} packets ({1:F1} KB)    Heard {2}    Dropped: stale {3} / far {4} / muted {5} / bad {6}",
                    _net.SentPackets, _net.SentBytes / 1024f, _net.RecvOk,
                    _net.RecvDroppedStale, _net.RecvDroppedRange, _net.RecvDroppedMuted,
                    _net.RecvDroppedInvalid + _net.RecvDroppedSelf),
                    _dimStyle);
            }

            GUILayout.Space(4);
            GUILayout.Label("Playback tuning", _headerStyle);
            // The slider runs 0 to 300 ms, and 60 is only used for display when the entry is
            // missing; changes under 0.5 ms are ignored so plain redraws never save.
            float primeMs = Configuration.JitterBufferPrimeMs != null ? Configuration.JitterBufferPrimeMs.Value : 60f;
            GUILayout.Label(string.Format("Prime buffer: {0:F0}ms before playback starts", primeMs), _dimStyle);
            float nextPrime = GUILayout.HorizontalSlider(primeMs, 0f, 300f);
            if (Mathf.Abs(nextPrime - primeMs) > 0.5f && Configuration.JitterBufferPrimeMs != null)
            {
                Configuration.JitterBufferPrimeMs.Value = nextPrime;
                try { Configuration.JitterBufferPrimeMs.ConfigFile.Save(); } catch (Exception) { }
            }

            // The slider runs 100 to 1000 ms, with the same 0.5 ms change threshold before writing
            // and saving.
            float maxMs = Configuration.JitterBufferMaxMs != null ? Configuration.JitterBufferMaxMs.Value : 300f;
            GUILayout.Label(string.Format("Max backlog: {0:F0}ms stall tolerance before dropping", maxMs), _dimStyle);
            float nextMax = GUILayout.HorizontalSlider(maxMs, 100f, 1000f);
            if (Mathf.Abs(nextMax - maxMs) > 0.5f && Configuration.JitterBufferMaxMs != null)
            {
                Configuration.JitterBufferMaxMs.Value = nextMax;
                try { Configuration.JitterBufferMaxMs.ConfigFile.Save(); } catch (Exception) { }
            }

            GUILayout.Space(4);

            // Snapshot taken once per frame; a null playback or an exception shows the empty
            // message, and the early return also hides Unmute all.
            if (_muteFrame != Time.frameCount) { _muteFrame = Time.frameCount; try { _muteKnownCache = _playback != null ? _playback.SnapshotKnownPlayers() : null; } catch (Exception) { _muteKnownCache = null; } }
            var known = _muteKnownCache;
            if (known == null || known.Count == 0)
            {
                GUILayout.Label("No voices heard yet - mute list appears here.", _dimStyle);
                return;
            }

            GUILayout.Label("Mute players:", _smallStyle);
            _muteScroll = GUILayout.BeginScrollView(_muteScroll, GUILayout.Height(88));
            foreach (var kvp in known)
            {
                // The muted state is read from MuteList on every draw, and SetMuted is only called
                // when the player actually changes the toggle.
                bool muted = MuteList.IsMuted(kvp.Key);
                // The id in brackets tells apart players who share a display name.
                bool nextMuted = GUILayout.Toggle(muted, " mute    " + SanitizeForDisplay(kvp.Value) + "  [" + kvp.Key + "]", _toggleStyle);
                if (nextMuted != muted)
                {
                    MuteList.SetMuted(kvp.Key, nextMuted);
                }
            }
            GUILayout.EndScrollView();

            if (GUILayout.Button("Unmute all", _buttonStyle))
            {
                MuteList.Clear();
            }
        }

        private void DrawDiagnosticsSection()
        {
            GUILayout.Label("Session details", _headerStyle);
            // Shows the game version string, or "?" if it cannot be read, next to the voice packet
            // version.
            GUILayout.Label(string.Format("Game {0}   net v{1}", SafeVersionString(), VoiceNetwork.PacketVersion), _dimStyle);

            string header = "No session (main menu or loading).";
            string peers = "";
            string me = "";
            try
            {
                if (ZNet.instance != null)
                {
                    // Built from the game's own server and dedicated flags.
                    header = (ZNet.instance.IsServer() ? "Hosting" : "Connected") + (ZNet.instance.IsDedicated() ? " (dedicated)" : "");
                    var list = ZNet.instance.GetPeers();
                    peers = "Peers: " + (list != null ? list.Count : 0);
                    if (list != null)
                    {
                        foreach (var p in list)
                        {
                            if (p == null) continue;
                            // A peer with no name is shown as "#" followed by its player id; the
                            // host peer is tagged.
                            peers += "\n  " + (string.IsNullOrEmpty(p.m_playerName) ? "#" + p.m_playerID : SanitizeForDisplay(p.m_playerName)) + (p.m_server ? " (host)" : "");
                        }
                    }
                }
                if (Player.m_localPlayer != null)
                {
                    me = "You: " + Player.m_localPlayer.GetPlayerName();
                }
            }
            catch (Exception ex)
            {
                // On an exception the peer text is replaced by the message, while header keeps
                // whatever was set before the throw.
                peers = "Details unavailable: " + ex.Message;
            }

            GUILayout.Label(header, _smallStyle);
            if (!string.IsNullOrEmpty(peers)) GUILayout.Label(peers, _dimStyle);
            if (!string.IsNullOrEmpty(me)) GUILayout.Label(me, _smallStyle);
        }
        
        // ---- actions ----
        private void SelectDevice(string deviceName)
        {
            // With a capture, restarts it on the chosen device and rereads the device list;
            // without one, only writes the config entry and does not save it. Failures are logged,
            // never thrown into OnGUI.
            try
            {
                if (_micCapture != null)
                {
                    _micCapture.RestartCapture(deviceName);
                    RefreshDeviceList();
                }
                else if (Configuration.MicrophoneDevice != null)
                {
                    Configuration.MicrophoneDevice.Value = deviceName ?? "";
                }
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogWarning("[ProxChat] Device select failed: " + ex.Message);
            }
        }

        private void RefreshDeviceList()
        {
            // A failure leaves an empty list, which the device section shows as "No input devices
            // reported by Unity."
            try { _devices = MicrophoneCapture.GetAvailableDevices(); }
            catch (Exception) { _devices = new string[0]; }
        }

        /// <summary>
        /// Writes one line of version and device state, one of packet counters when a network is
        /// set, and one line per peer; nothing happens when no logger exists.
        /// </summary>
        private void DumpDiagnosticsToLog()
        {
            try
            {
                if (Plugin.Log == null) return;
                Plugin.Log.LogInfo("[ProxChat][DIAG] version=" + SafeVersionString() + " net=" + VoiceNetwork.PacketVersion
                    + " devices=[" + string.Join(", ", _devices) + "] active=" + (_micCapture != null ? _micCapture.ActiveDeviceName : "?")
                    + " capturing=" + (_micCapture != null && _micCapture.IsCapturing));
                
                if (_net != null)
                {
                    Plugin.Log.LogInfo(string.Format(
                        "[ProxChat][DIAG][PACKETS] sent={0} sentKB={1:F1} heard={2} droppedStale={3} droppedFar={4} droppedMuted={5} droppedBad={6}",
                        _net.SentPackets, _net.SentBytes / 1024f, _net.RecvOk,
                        _net.RecvDroppedStale, _net.RecvDroppedRange, _net.RecvDroppedMuted,
                        _net.RecvDroppedInvalid + _net.RecvDroppedSelf));
                }

                if (ZNet.instance != null)
                {
                    var peers = ZNet.instance.GetPeers();
                    Plugin.Log.LogInfo(string.Format("[ProxChat][DIAG] isServer={0} dedicated={1} peers={2} routedRpc={3}",
                        ZNet.instance.IsServer(), ZNet.instance.IsDedicated(), peers != null ? peers.Count : -1, ZRoutedRpc.instance != null ? "present" : "null"));
                    if (peers != null)
                    {
                        foreach (var p in peers)
                        {
                            if (p == null) continue;
                            Plugin.Log.LogInfo(string.Format("[ProxChat][DIAG][PEER] uid={0} server={1} ready={2} playerID={3} name={4} refPos={5} pubRef={6}",
                                p.m_uid, p.m_server, SafeReady(p), p.m_playerID, p.m_playerName, p.m_refPos, p.m_publicRefPos));
                        }
                    }
                }
                else
                {
                    Plugin.Log.LogInfo("[ProxChat][DIAG] ZNet null (not in a session).");
                }
            }
            catch (Exception ex) { if (Plugin.Log != null) Plugin.Log.LogWarning("[ProxChat] Diagnostics dump failed: " + ex.Message); }
        }
        
        /// <summary>
        /// Returns "?" instead of throwing, so the panel and the dump still work if the game
        /// version cannot be read.
        /// </summary>
        private static string SafeVersionString()
        {
            try { return Version.GetVersionString(false); }
            catch (Exception) { return "?"; }
        }

        /// <summary>
        /// A peer whose ready check throws is reported as not ready.
        /// </summary>
        private static bool SafeReady(ZNetPeer p)
        {
            try { return p.IsReady(); }
            catch (Exception) { return false; }
        }

        // IMGUI rich-text swallows any <...> markup in a label's content - a
        // player name containing those characters could render blank
        // (name plate, mute list, peer list). Drop them before display.
        private static string SanitizeForDisplay(string name)
        {
            // Null and empty names are returned unchanged.
            if (string.IsNullOrEmpty(name)) return name;
            // Fast path: a name with no angle brackets is returned without allocating; otherwise
            // "<b>Bob</b>" becomes "bBob/b".
            if (name.IndexOf('<') < 0 && name.IndexOf('>') < 0) return name;

            var sb = new System.Text.StringBuilder(name.Length);
            foreach (var c in name)
            {
                if (c == '<' || c == '>') continue;
                sb.Append(c);
            }
            return sb.ToString();
        }

        // ---- style / texture helpers ----

        private void InitStyles()
        {
            // Runs the build once; on failure it falls back to plain copies of the default skin so
            // later code that sets _smallStyle's colour still has non-null styles. GUI.skin is
            // only usable inside OnGUI, which is why this is called from there.
            if (_stylesReady || _stylesFailed) return;
            try
            {
                BuildStyles();
                _stylesReady = true;
                if (Plugin.Log != null) Plugin.Log.LogInfo("[ProxChat] Custom UI styles built successfully.");
            }
            catch (Exception ex)
            {
                _stylesFailed = true;
                _windowStyle = new GUIStyle(GUI.skin.window);
        _buttonStyle = new GUIStyle(GUI.skin.button);
        _toggleStyle = new GUIStyle(GUI.skin.toggle);
        _labelStyle = new GUIStyle(GUI.skin.label);
        _headerStyle = new GUIStyle(GUI.skin.label);
        _smallStyle = new GUIStyle(GUI.skin.label);
        _dimStyle = new GUIStyle(GUI.skin.label);
        _errorStyle = new GUIStyle(GUI.skin.label);
        _nameStyle = new GUIStyle(GUI.skin.label);
                if (Plugin.Log != null) Plugin.Log.LogWarning("[ProxChat] Custom UI style build failed, falling back to default skin: " + ex);
            }
        }

        private void BuildStyles()
        {
            _windowStyle = new GUIStyle(GUI.skin.window);
            // A 64x64 fill with a 3 px dark border, shared by every window state.
            Texture2D win = MakeBorderedTexture(64, 64, CrateBg, PanelEdge, 3);
            _styleOwnedTextures.Add(win); // tracked for cleanup in OnDestroy
            _windowStyle.normal.background = win;
            _windowStyle.hover.background = win;
            _windowStyle.active.background = win;
            _windowStyle.focused.background = win;
            _windowStyle.onNormal.background = win;
            _windowStyle.onHover.background = win;
            _windowStyle.onActive.background = win;
            _windowStyle.onFocused.background = win;
            SetAllTextColors(_windowStyle, GoldTitle);
            _windowStyle.fontStyle = FontStyle.Bold;
            _windowStyle.fontSize = 15;
            _windowStyle.alignment = TextAnchor.UpperCenter;
            // The 26 px top padding leaves room for the window title above the content.
            _windowStyle.padding = new RectOffset(12, 12, 26, 12);

            _buttonStyle = new GUIStyle(GUI.skin.button);
            Texture2D btnN = MakeBorderedTexture(32, 32, ButtonBg, ButtonGilt, 2);
            Texture2D btnH = MakeBorderedTexture(32, 32, ButtonHover, ButtonGiltBright, 2);
            Texture2D btnA = MakeBorderedTexture(32, 32, ButtonPress, ButtonGilt, 2);
            _styleOwnedTextures.Add(btnN); _styleOwnedTextures.Add(btnH); _styleOwnedTextures.Add(btnA); // see _windowStyle above
            _buttonStyle.normal.background = btnN;
            _buttonStyle.hover.background = btnH;
            _buttonStyle.active.background = btnA;
            // Focused and "on" states reuse the three textures, so a button looks the same
            // whatever its focus state.
            _buttonStyle.focused.background = _buttonStyle.normal.background;
            _buttonStyle.onNormal.background = _buttonStyle.normal.background;
            _buttonStyle.onHover.background = _buttonStyle.hover.background;
            _buttonStyle.onActive.background = _buttonStyle.active.background;
            _buttonStyle.onFocused.background = _buttonStyle.normal.background;
            SetAllTextColors(_buttonStyle, Parchment);
            _buttonStyle.hover.textColor = GoldTitle;
            _buttonStyle.fontSize = 13;
            _buttonStyle.padding = new RectOffset(8, 8, 5, 5);

            _toggleStyle = new GUIStyle(GUI.skin.toggle);
            SetAllTextColors(_toggleStyle, Parchment);
            _toggleStyle.fontSize = 13;
            // Word wrap lets long device names wrap inside the scrolling list.
            _toggleStyle.wordWrap = true;

            _labelStyle = new GUIStyle(GUI.skin.label);
            SetAllTextColors(_labelStyle, Parchment);
            _labelStyle.fontSize = 13;

            _headerStyle = new GUIStyle(GUI.skin.label);
            SetAllTextColors(_headerStyle, GoldTitle);
            _headerStyle.fontStyle = FontStyle.Bold;
            _headerStyle.fontSize = 13;

            _smallStyle = new GUIStyle(GUI.skin.label);
            SetAllTextColors(_smallStyle, Parchment);
            _smallStyle.fontSize = 12;

            _dimStyle = new GUIStyle(GUI.skin.label);
            SetAllTextColors(_dimStyle, DimParchment);
            _dimStyle.fontSize = 12;
            _dimStyle.wordWrap = true;

            _errorStyle = new GUIStyle(GUI.skin.label);
            SetAllTextColors(_errorStyle, MutedRed);
            _errorStyle.fontSize = 12;
            _errorStyle.wordWrap = true;

            _nameStyle = new GUIStyle(GUI.skin.label);
            SetAllTextColors(_nameStyle, SpeakerName);
            _nameStyle.fontSize = 12;
            _nameStyle.alignment = TextAnchor.MiddleCenter;
        }

        /// <summary>
        /// Sets all eight state colours, so a style keeps its colour on hover, press and focus.
        /// </summary>
        private static void SetAllTextColors(GUIStyle style, Color color)
        {
            style.normal.textColor = color;
            style.hover.textColor = color;
            style.active.textColor = color;
            style.focused.textColor = color;
            style.onNormal.textColor = color;
            style.onHover.textColor = color;
            style.onActive.textColor = color;
            style.onFocused.textColor = color;
        }

        private static Texture2D MakeTexture(int w, int h, Color color)
        {
            // No mipmaps; the texture is only ever drawn stretched by IMGUI.
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            var pixels = new Color[w * h];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = color;
            tex.SetPixels(pixels);
            tex.Apply();
            // HideAndDontSave keeps the texture out of scene saving and unloading, so it lives
            // until it is destroyed explicitly in OnDestroy.
            tex.hideFlags = HideFlags.HideAndDontSave;
            return tex;
        }

        // Solid fill with a flat border borderWidth pixels wide.
        private static Texture2D MakeBorderedTexture(int w, int h, Color bg, Color border, int borderWidth)
        {
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            var pixels = new Color[w * h];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    // For w = 32 and borderWidth = 2, columns 0, 1, 30 and 31 and the matching
                    // rows take the border colour.
                    bool edge = x < borderWidth || y < borderWidth || x >= w - borderWidth || y >= h - borderWidth;
                    pixels[y * w + x] = edge ? border : bg;
                }
            }
            tex.SetPixels(pixels);
            tex.Apply();
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.filterMode = FilterMode.Bilinear;
            return tex;
        }

        // Filled disc with a rim - the speaking-indicator medallion.
        // Pixels outside the disc are transparent.
        private static Texture2D MakeMedallionTexture(int size, Color fill, Color border, int borderWidth)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            var pixels = new Color[size * size];
            // For size 48 the center is 23.5, so pixel centers sit symmetrically; radius is 24 and
            // inner is 21, so pixels farther than 24 are transparent, those between 21 and 24 are
            // rim, and the rest are fill.
            float center = (size - 1) / 2f;
            float radius = size / 2f;
            float inner = radius - borderWidth;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = x - center, dy = y - center;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    pixels[y * size + x] = d > radius ? new Color(0, 0, 0, 0)
                        : d > inner ? border : fill;
                }
            }
            tex.SetPixels(pixels);
            tex.Apply();
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.filterMode = FilterMode.Bilinear;
            return tex;
        }

        private void EnsureIndicatorTextures()
        {
            // Tiny solid textures that IMGUI stretches to each marker rectangle; each is built
            // only when missing.
            if (_okTex == null) _okTex = MakeTexture(4, 4, SpeakGreen);
            if (_idleTex == null) _idleTex = MakeTexture(4, 4, new Color(0.45f, 0.4f, 0.32f, 0.6f));
            if (_speakTex == null) _speakTex = MakeTexture(4, 4, SpeakGreen);
            // A 48 px parchment disc with a 3 px bright gilt rim, drawn behind every speaker
            // glyph.
            if (_medalTex == null) _medalTex = MakeMedallionTexture(48, Parchment, ButtonGiltBright, 3);
        }

        // The shared "speaking" glyph (speaker.png) - logs its own outcome
        // the first time it's attempted, so a missing/bad resource is visible
        // in the log instead of silently falling back every time.
        private void EnsureSpeakerIcon()
        {
            // A second call never retries, so a missing icon is logged once and the fallback
            // markers are used from then on.
            if (_speakerTried) return;
            _speakerTried = true;
            // The name must match the assembly's manifest resource name exactly.
            _speakerTex = LoadEmbeddedPng("speaker.png");
            if (Plugin.Log != null)
            {
                if (_speakerTex != null) Plugin.Log.LogInfo(string.Format("[ProxChat] Speaker icon loaded ({0}x{1}).", _speakerTex.width, _speakerTex.height));
                else Plugin.Log.LogWarning("[ProxChat] Speaker icon missing; using fallback markers.");
            }
        }

        // Loads an embedded PNG resource (up to 4 MB) into a texture.
        private static Texture2D LoadEmbeddedPng(string name)
        {
            try
            {
                using (Stream s = typeof(MicSelectionUI).Assembly.GetManifestResourceStream(name))
                {
                    // A missing stream, an empty one, or one over 4 MiB (4 x 1024 x 1024 bytes)
                    // yields null.
                    if (s == null || s.Length <= 0L || s.Length > 4194304L) return null;
                    var buf = new byte[(int)s.Length];
                    int off = 0;
                    // Read can return fewer bytes than asked, so it loops until the buffer is full
                    // or the stream ends.
                    while (off < buf.Length)
                    {
                        int read = s.Read(buf, off, buf.Length - off);
                        if (read <= 0) break;
                        off += read;
                    }
                    // A stream that ended early gives null rather than a partial image.
                    if (off != buf.Length) return null;
                    // The 2x2 size is replaced by the image's own size when LoadImage succeeds.
                    var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    // Passing false keeps the pixel data readable on the CPU after upload.
                    if (ImageConversion.LoadImage(tex, buf, false))
                    {
                        tex.hideFlags = HideFlags.HideAndDontSave;
                        tex.filterMode = FilterMode.Bilinear;
                        return tex;
                    }
                    // A failed decode destroys the placeholder so it does not linger as a hidden
                    // texture.
                    UnityEngine.Object.Destroy(tex);
                    return null;
                }
            }
            catch (Exception) { return null; }
        }

        // Fit texW:texH (image aspect) into boxW:boxH without stretching,
        // centered on (cx, cy) - keeps the medallion + speaker glyph a clean
        // icon when the box aspect differs.
        private static Rect FitAspect(float cx, float cy, float boxW, float boxH, float texW, float texH)
        {
            // A zero or negative image size gives an empty rect at the center, so nothing visible
            // is drawn.
            if (texW <= 0f || texH <= 0f) return new Rect(cx, cy, 0f, 0f);
            // For a 64x38 box and a 128x64 image, scale is min(0.5, 0.594) = 0.5, giving a 64x32
            // rect centered on (cx, cy).
            float scale = Mathf.Min(boxW / texW, boxH / texH);
            float w = texW * scale, h = texH * scale;
            return new Rect(cx - w / 2f, cy - h / 2f, w, h);
        }

        /// <summary>
        /// Resetting the static flag means a later instance starts with the panel closed.
        /// </summary>
        private void OnDestroy()
        {
            PanelOpen = false;
            if (_okTex != null) Destroy(_okTex);
            if (_idleTex != null) Destroy(_idleTex);
            if (_speakTex != null) Destroy(_speakTex);
            if (_speakerTex != null) Destroy(_speakerTex);
            if (_medalTex != null) Destroy(_medalTex);
            // Style textures are destroyed and the list cleared, since the GUIStyles holding them
            // are not destroyed by Unity.
            foreach (var t in _styleOwnedTextures)
                if (t != null) Destroy(t);
            _styleOwnedTextures.Clear();
        }
    }
}
