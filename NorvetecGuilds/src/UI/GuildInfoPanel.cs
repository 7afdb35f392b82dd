/*
 * Builds and runs a screen-space overlay panel that shows guild text output and, below it, a
 * clickable roster and an editable rank list whose buttons and fields call back into GuildService.
 * Callers use static entry points: EnsureBuilt or ShowStructured create one persistent host object
 * and build the UI once chat is ready, while ShowRoster and ShowRanks only refill sections of a
 * panel that is already built. While the root is active, two Harmony prefixes stop player input
 * and chat's key handling from reacting, and Update, LateUpdate and the mouse-capture flip keep
 * the cursor free. Hide restores the cursor state saved when the panel opened.
 */
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Norvetec.Guilds.UI
{
    /// <summary>
    /// In-game info panel for informational guild command output (status, help, treasury, the
    /// message-of-the-day card), plus the roster and rank management sections. Built lazily once
    /// Chat.instance exists, borrowing the chat output's font and material.
    /// </summary>
    internal class GuildInfoPanel : MonoBehaviour
    {
        /// <summary>
        /// The single panel component. EnsureInstance creates it on a host object kept across scene
        /// loads. Every static entry point goes through it and treats a null _instance or a null
        /// _root as "not built".
        /// </summary>
        private static GuildInfoPanel _instance;

        /// <summary>
        /// Overlay canvas that owns the whole UI. Build destroys any previous one before making a
        /// new one, so a rebuild never leaves two canvases on screen.
        /// </summary>
        private GameObject _canvasGo;
        private GameObject _root;        // full-screen root under our canvas - its on/off state is the panel's visibility
        private GameObject _headerGroup; // title + subtitle block; collapsed when ShowInternal gets no title
        private TextMeshProUGUI _headerText;
        private TextMeshProUGUI _subHeaderText;
        private TextMeshProUGUI _bodyText;
        private ScrollRect _scroll;
        /// <summary>
        /// Saved only on the closed-to-open transition in ShowInternal and written back by Hide, so
        /// repeated shows while open never overwrite them with the forced-visible cursor.
        /// </summary>
        private bool _cursorWasVisible;
        private CursorLockMode _priorLockState;
        /// <summary>
        /// May be a different asset from _bodyFont. When header lookup fails it is the body font
        /// itself, and header texts then also take _bodyMaterial.
        /// </summary>
        private TMP_FontAsset _headerFont;
        private TMP_FontAsset _bodyFont;
        /// <summary>
        /// The chat output's shared material, assigned to every body-font text so it renders with
        /// the same material as chat.
        /// </summary>
        private Material _bodyMaterial;
        // Roster and ranks sections, created in Build() as empty collapsed containers.
        private GameObject _rosterGroup;
        private GameObject _ranksGroup;
        // Build() borrows a sprite from the live InventoryGui info panel; a null result keeps the flat fallback.
        // _panelSpriteName is logged on show, _darkText picks the text palette.
        private string _panelSpriteName;
        private bool _darkText;
        // Set-and-hold cursor-capture flip via reflection on GameCamera.m_mouseCapture on Show/Hide transitions.
        // LateUpdate keeps the cursor visible regardless.
        private bool _mouseCaptureFlipped;
        /// <summary>
        /// The camera's capture value from before the panel opened. It only matters while
        /// _mouseCaptureFlipped is true.
        /// </summary>
        private bool _priorMouseCapture;
        /// <summary>
        /// Two separate Harmony instances, one per patch group. Each is created on first apply and
        /// reused on later calls.
        /// </summary>
        private static Harmony _takeInputHarmony;
        private static Harmony _chatHarmony;
        /// <summary>
        /// Looked up once per process. _mouseCaptureResolved marks the lookup as done even when
        /// nothing was found, so a missing field is never searched for again.
        /// </summary>
        private static FieldInfo _mouseCaptureField;
        private static bool _mouseCaptureResolved;
        /// <summary>
        /// Every text field made by AddInput, which only the ranks section calls. Focus checks and
        /// Escape handling scan this list, and RebuildRanks empties it before recreating the
        /// fields.
        /// </summary>
        private readonly List<TMP_InputField> _inputs = new List<TMP_InputField>();

        // Palette: gold title, parchment body, divider, buttons, chip states.
        private static readonly Color Gold = new Color(0.91f, 0.76f, 0.35f);
        private static readonly Color Parchment = new Color(0.93f, 0.89f, 0.80f);
        // Warmer tan for the subtitle than body Parchment.
        private static readonly Color DimParchment = new Color(0.79f, 0.75f, 0.65f);
        private static readonly Color DividerBrown = new Color(0.54f, 0.43f, 0.23f);
        private static readonly Color ButtonBrown = new Color(0.28f, 0.19f, 0.11f, 1f);
        /// <summary>
        /// The flat fallback fill has alpha 0.93, so the scene shows faintly through the panel when
        /// no sprite was borrowed.
        /// </summary>
        private static readonly Color FlatPanel = new Color(0.07f, 0.06f, 0.05f, 0.93f);
        // Sprite-fill tint and the dark-text palette used on a light sprite background.
        private static readonly Color ParchmentTint = new Color(0.96f, 0.90f, 0.76f);
        private static readonly Color DarkTitle = new Color(0.45f, 0.32f, 0.10f);
        private static readonly Color DarkSubtitle = new Color(0.35f, 0.28f, 0.18f);
        private static readonly Color DarkBody = new Color(0.16f, 0.12f, 0.07f);
        /// <summary>
        /// Chip fill colors: the green one for a permission the rank holds, the grey-brown one for
        /// a permission it lacks.
        /// </summary>
        private static readonly Color ChipOn = new Color(0.18f, 0.42f, 0.20f);
        private static readonly Color ChipOff = new Color(0.23f, 0.21f, 0.18f);
        private static readonly Color InputBg = new Color(0.10f, 0.09f, 0.08f, 1f);

        /// <summary>
        /// Visibility is the root's own active flag, so this returns false before Build has run and
        /// after a build that stopped early.
        /// </summary>
        internal static bool IsOpen()
        {
            return _instance != null && _instance._root != null && _instance._root.activeSelf;
        }

        /// <summary>
        /// Swallows player input while the panel is open so clicks on it don't turn into attacks.
        /// </summary>
        internal static void ApplyTakeInputPatch()
        {
            try
            {
                if (_takeInputHarmony == null)
                    _takeInputHarmony = new Harmony("com.norvetec.guilds.takeinput");

                // The same prefix is applied to both types. A missing method only logs a warning
                // and returns, so the other patch is still attempted.
                PatchTakeInput(typeof(Player), "Player::TakeInput");
                PatchTakeInput(typeof(PlayerController), "PlayerController::TakeInput");
            }
            catch (Exception ex)
            {
                if (GuildService.Log != null)
                    GuildService.Log.LogWarning("[Guilds] TakeInput patch failed - clicks may leak into attacks: " + ex.Message);
            }
        }

        private static void PatchTakeInput(Type type, string label)
        {
            // The method is matched by name across public and non-public instance methods.
            MethodInfo original = type.GetMethod("TakeInput", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
            if (original == null)
            {
                if (GuildService.Log != null) GuildService.Log.LogWarning("[Guilds] " + label + " not found - melee leak may persist. Game may have updated (R-008).");
                return;
            }

            MethodInfo prefix = typeof(GuildInfoPanel).GetMethod("TakeInputPrefix", BindingFlags.NonPublic | BindingFlags.Static);
            _takeInputHarmony.Patch(original, prefix: new HarmonyMethod(prefix));
            if (GuildService.Log != null) GuildService.Log.LogInfo("[Guilds] TakeInput patch applied to " + label + ".");
        }

        // While the panel is open, TakeInput reports false and the original is skipped.
        private static bool TakeInputPrefix(ref bool __result)
        {
            // Through Harmony's __result the caller sees TakeInput return false, and returning
            // false from the prefix skips the original body, so the game takes no input that
            // frame.
            if (IsOpen())
            {
                __result = false;
                return false;
            }

            // Panel closed: the original TakeInput runs unchanged.
            return true;
        }

        /// <summary>
        /// Suppresses Chat's own open-chat key handling while one of this panel's input fields has focus,
        /// so pressing Enter in a panel field doesn't also open game chat.
        /// </summary>
        internal static void ApplyChatEnterPatch()
        {
            try
            {
                if (_chatHarmony == null)
                    _chatHarmony = new Harmony("com.norvetec.guilds.chatenter");

                // Chat.Update is where the prefix intercepts the chat key for the frame.
                MethodInfo original = typeof(Chat).GetMethod("Update",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (original == null)
                {
                    if (GuildService.Log != null)
                        GuildService.Log.LogWarning("[Guilds] Chat.Update not found - Enter may also open chat while typing. Game may have updated (R-008).");
                    return;
                }

                MethodInfo prefix = typeof(GuildInfoPanel).GetMethod("ChatUpdatePrefix", BindingFlags.NonPublic | BindingFlags.Static);
                _chatHarmony.Patch(original, prefix: new HarmonyMethod(prefix));
                if (GuildService.Log != null)
                    GuildService.Log.LogInfo("[Guilds] Chat-enter patch applied to Chat::Update.");
            }
            catch (Exception ex)
            {
                if (GuildService.Log != null)
                    GuildService.Log.LogWarning("[Guilds] Chat-enter patch failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Returning false skips the whole Chat.Update for that one frame only. Every other frame,
        /// and every exception path, falls through to true so chat keeps working.
        /// </summary>
        private static bool ChatUpdatePrefix()
        {
            try
            {
                if (_instance != null && _instance._root != null && _instance._root.activeSelf
                    && _instance.AnyInputFocusedNow())
                {
                    // Suppress only when the chat key is actually pressed while a panel field owns focus.
                    try { if (ZInput.GetButtonDown("Chat")) return false; }
                    catch (Exception) { /* allow original on failure */ }
                }
            }
            catch (Exception) { /* never let a panel failure break game chat */ }
            return true;
        }

        /// <summary>
        /// Static wrapper for other code. It returns false when no panel exists or when the check
        /// throws.
        /// </summary>
        internal static bool AnyInputFocused()
        {
            try
            {
                if (_instance == null) return false;
                return _instance.AnyInputFocusedNow();
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Destroyed fields left in _inputs compare equal to null under Unity's overloaded ==, so
        /// they are skipped rather than touched.
        /// </summary>
        private bool AnyInputFocusedNow()
        {
            foreach (TMP_InputField input in _inputs)
            {
                try { if (input != null && input.isFocused) return true; }
                catch (Exception) { }
            }
            return false;
        }

        // Escape first defocuses the active input field; only a second Escape hides the panel.
        private bool DefocusInput()
        {
            bool any = false;
            // Every focused field is deactivated, not just the first one found, and any becomes
            // true if at least one was.
            foreach (TMP_InputField input in _inputs)
            {
                try
                {
                    if (input != null && input.isFocused)
                    {
                        input.DeactivateInputField(false);
                        any = true;
                    }
                }
                catch (Exception) { }
            }
            // The EventSystem selection is cleared afterwards so no panel field stays selected.
            // This runs only when a field was focused, so an Escape that closes the panel leaves
            // the selection alone.
            if (any)
            {
                try
                {
                    if (EventSystem.current != null)
                        EventSystem.current.SetSelectedGameObject(null);
                }
                catch (Exception) { }
            }
            return any;
        }

        // Tri-state theme preference: "auto" (default) defers to the panel sprite; "light"/"dark" force it.
        private static string ThemeOverride()
        {
            try
            {
                if (GuildsPlugin.InfoPanelTheme != null)
                {
                    // Example: a config value of " Dark " trims and lowers to "dark". The values
                    // "auto", null, or any other text all yield null, meaning no override.
                    string theme = (GuildsPlugin.InfoPanelTheme.Value ?? "auto").Trim().ToLowerInvariant();
                    if (theme == "light" || theme == "dark") return theme;
                }
            }
            catch (Exception) { /* config plumbing shouldn't break color lookup - fall back to auto */ }
            return null;
        }

        internal static bool UseDarkText()
        {
            // A forced theme wins. Otherwise the result is the _darkText chosen in Build, and
            // before any panel exists the answer is dark text.
            string forced = ThemeOverride();
            if (forced == "light") return true;   // light background -> dark text
            if (forced == "dark") return false;   // dark background  -> light text
            return _instance == null || _instance._root == null || _instance._darkText;
        }

        // Rank-name colors: Founder = gold, Officer = silver, any other rank = default body text.
        internal static string RankColorHex(string rankName)
        {
            // Dark text means a light background, so the background flag is its inverse. Example:
            // theme auto with the flat fallback gives _darkText false, so Founder maps to #E8C15A.
            return RankColorHex(rankName, !UseDarkText());
        }

        // Theme-aware variant: same gold/silver family, deeper on a light background.
        internal static string RankColorHex(string rankName, bool darkBackground)
        {
            // Names match case-insensitively. Null, empty and every other rank return null, so
            // callers add no color tag and the name keeps the label's color.
            if (string.IsNullOrEmpty(rankName)) return null;
            if (string.Equals(rankName, "Founder", StringComparison.OrdinalIgnoreCase))
                return darkBackground ? "#E8C15A" : "#7A5A14";
            if (string.Equals(rankName, "Officer", StringComparison.OrdinalIgnoreCase))
                return darkBackground ? "#B8C4D0" : "#4A5A6A";
            return null;
        }

        internal static void Show(string body)
        {
            // Untitled output: ShowInternal collapses the header group because the title is null.
            ShowStructured(null, null, body);
        }

        internal static void EnsureBuilt()
        {
            // Builds ahead of time without showing anything. ShowRoster and ShowRanks never build,
            // so they depend on this call or a ShowStructured call having built the panel first.
            try { EnsureInstance(); }
            catch (Exception ex)
            {
                if (GuildService.Log != null) GuildService.Log.LogWarning("[Guilds] Info panel pre-build failed: " + ex.Message);
            }
        }

        internal static void ShowStructured(string title, string subtitle, string body)
        {
            try
            {
                // If the build could not finish, the call quietly does nothing. Any exception is
                // logged in full and swallowed, so a guild command never throws into its caller.
                EnsureInstance();
                if (_instance == null || _instance._root == null) return;
                _instance.ShowInternal(title, subtitle, body);
            }
            catch (Exception ex)
            {
                if (GuildService.Log != null) GuildService.Log.LogWarning("[Guilds] Info panel failed to show: " + ex);
            }
        }

        private static void EnsureInstance()
        {
            // A live _instance with a null _root means an earlier Build returned early, so Build
            // is tried again on this call. The host object itself is created only once.
            if (_instance != null && _instance._root != null) return;

            if (_instance == null)
            {
                GameObject host = new GameObject("NorvetecGuildInfoPanel");
                // The host survives scene changes, so the singleton and its static reference stay
                // valid.
                UnityEngine.Object.DontDestroyOnLoad(host);
                _instance = host.AddComponent<GuildInfoPanel>();
            }
            _instance.Build();
        }

        // Header font: AveriaSerifLibre-Bold by name, else any AveriaSerifLibre; null lets the caller fall back to the body font.
        private static TMP_FontAsset ResolveHeaderFont()
        {
            try
            {
                // FindObjectsOfTypeAll also returns loaded assets that no scene object is using.
                TMP_FontAsset[] all = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
                if (all == null) return null;

                TMP_FontAsset fallback = null;
                foreach (TMP_FontAsset f in all)
                {
                    if (f == null || string.IsNullOrEmpty(f.name)) continue;
                    // A name containing AveriaSerifLibre-Bold returns immediately. Otherwise the
                    // first name containing AveriaSerifLibre is kept, so with only a regular
                    // weight loaded, that weight is used.
                    if (f.name.IndexOf("AveriaSerifLibre-Bold", StringComparison.OrdinalIgnoreCase) >= 0) return f;
                    if (fallback == null && f.name.IndexOf("AveriaSerifLibre", StringComparison.OrdinalIgnoreCase) >= 0) fallback = f;
                }
                return fallback;
            }
            catch (Exception ex)
            {
                if (GuildService.Log != null) GuildService.Log.LogWarning("[Guilds] Header font lookup failed: " + ex.Message);
                return null;
            }
        }

        // Resolve InventoryGui's panel sprite: InfoPanel's own Image first, then a panel-like sprite name in its subtree,
        // then the largest usable Image. Null on miss -> caller keeps the flat fallback.
        private static Sprite ResolvePanelSprite(out string spriteName)
        {
            // Set first so every miss path, including the catch block, leaves a readable label for
            // the show log.
            spriteName = "flat-fallback";
            try
            {
                if (InventoryGui.instance == null || InventoryGui.instance.m_infoPanel == null) return null;

                Transform infoPanel = InventoryGui.instance.m_infoPanel;
                Image own = infoPanel.GetComponent<Image>();
                if (own != null && IsUsableSprite(own.sprite))
                {
                    spriteName = own.sprite.name;
                    return own.sprite;
                }

                // Passing true includes inactive children in the search.
                Image[] images = infoPanel.GetComponentsInChildren<Image>(true);
                if (images == null) return null;

                // Hierarchy order decides: the first usable image whose sprite name contains any
                // of the keywords wins, with no ranking between keywords.
                foreach (Image img in images)
                {
                    if (img == null || !IsUsableSprite(img.sprite)) continue;
                    string candidate = img.sprite.name ?? string.Empty;
                    if (candidate.IndexOf("panel", StringComparison.OrdinalIgnoreCase) >= 0
                        || candidate.IndexOf("frame", StringComparison.OrdinalIgnoreCase) >= 0
                        || candidate.IndexOf("background", StringComparison.OrdinalIgnoreCase) >= 0
                        || candidate.IndexOf("border", StringComparison.OrdinalIgnoreCase) >= 0
                        || candidate.IndexOf("window", StringComparison.OrdinalIgnoreCase) >= 0
                        || candidate.IndexOf("box", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        spriteName = img.sprite.name;
                        return img.sprite;
                    }
                }

                // Fallback: largest usable Image by rect area.
                Image best = null;
                // Only a strictly larger area replaces best, so ties keep the earlier image and a
                // zero-area rect never qualifies.
                float bestArea = 0f;
                foreach (Image img in images)
                {
                    if (img == null || !IsUsableSprite(img.sprite)) continue;
                    RectTransform rt = img.rectTransform;
                    float area = rt != null ? rt.rect.width * rt.rect.height : 0f;
                    if (area > bestArea)
                    {
                        bestArea = area;
                        best = img;
                    }
                }

                if (best != null)
                {
                    spriteName = best.sprite.name;
                    return best.sprite;
                }
            }
            catch (Exception ex)
            {
                if (GuildService.Log != null) GuildService.Log.LogWarning("[Guilds] Panel sprite lookup failed: " + ex.Message);
            }
            return null;
        }

        private static bool IsUsableSprite(Sprite s)
        {
            // Sprites smaller than 32 px on either side are rejected. Example: a 16x64 sprite
            // fails, while a 32x32 sprite passes.
            return s != null && s.rect.width >= 32 && s.rect.height >= 32;
        }

        // Flip/restore GameCamera.m_mouseCapture via reflection. Resolve-once caching keeps a missing field to one log line per session.
        private void SetMouseCapture(bool value)
        {
            try
            {
                if (!_mouseCaptureResolved)
                {
                    _mouseCaptureField = typeof(GameCamera).GetField("m_mouseCapture", BindingFlags.NonPublic | BindingFlags.Instance);
                    _mouseCaptureResolved = true;
                    if (GuildService.Log != null)
                        GuildService.Log.LogInfo("[Guilds] Mouse-capture field: "
                            + (_mouseCaptureField != null ? "resolved" : "NOT FOUND - LateUpdate fallback only"));
                }
                if (_mouseCaptureField == null) return;

                GameCamera cam = GameCamera.instance;
                if (cam == null) return;

                // false releases: it records the camera's value and, only if that value was true,
                // writes false and marks the flip. true restores the saved value only if a flip is
                // marked. Example: capture on, open writes false, close writes true. If capture
                // was already off, neither call changes anything.
                if (!value)
                {
                    // The field is read as a bool, so its type must be bool, or the cast throws
                    // into the catch block.
                    _priorMouseCapture = (bool)_mouseCaptureField.GetValue(cam);
                    if (_priorMouseCapture)
                    {
                        _mouseCaptureField.SetValue(cam, false);
                        _mouseCaptureFlipped = true;
                    }
                }
                else if (_mouseCaptureFlipped)
                {
                    _mouseCaptureField.SetValue(cam, _priorMouseCapture);
                    _mouseCaptureFlipped = false;
                }
            }
            catch (Exception ex)
            {
                if (GuildService.Log != null) GuildService.Log.LogWarning("[Guilds] Mouse-capture flip failed (LateUpdate fallback holds): " + ex.Message);
            }
        }

        private void Build()
        {
            // Lazy build on first use: Chat.instance doesn't exist yet when the mod wakes.
            if (Chat.instance == null || Chat.instance.m_output == null)
            {
                if (GuildService.Log != null) GuildService.Log.LogWarning("[Guilds] Chat.instance not ready - info panel unavailable this session.");
                // Returning here leaves _root null, so the next EnsureInstance call tries Build
                // again.
                return;
            }
            // The chat output must sit on a canvas; without one the build stops with _root still
            // null.
            if (((UnityEngine.UI.Graphic)Chat.instance.m_output).canvas == null)
            {
                if (GuildService.Log != null) GuildService.Log.LogWarning("[Guilds] Chat has no canvas - info panel unavailable this session.");
                return;
            }

            // Borrow the chat output's live font and shared material for body text.
            _bodyFont = Chat.instance.m_output.font;
            _bodyMaterial = Chat.instance.m_output.fontSharedMaterial;
            // Header text uses the Averia font when one is found and otherwise falls back to the
            // chat font.
            _headerFont = ResolveHeaderFont() ?? _bodyFont;

            Sprite panelSprite = ResolvePanelSprite(out _panelSpriteName);
            // A borrowed sprite gives a light background and dark text, unless the theme is forced.
            string theme = ThemeOverride();
            // Outcomes: theme light gives true, theme dark gives false, and auto gives true only
            // when a sprite was borrowed.
            _darkText = theme == "light" || (theme != "dark" && panelSprite != null);

            // On a rebuild the old canvas and everything under it is destroyed before the new one
            // is made.
            if (_canvasGo != null)
            {
                UnityEngine.Object.Destroy(_canvasGo);
                _canvasGo = null;
            }

            _canvasGo = new GameObject("NorvetecGuildCanvas", typeof(Canvas), typeof(GraphicRaycaster));
            UnityEngine.Object.DontDestroyOnLoad(_canvasGo);
            Canvas canvas = _canvasGo.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Sorting order 200 draws this overlay above overlay canvases with a lower order.
            canvas.sortingOrder = 200;
            canvas.pixelPerfect = false;

            // Full-screen root stretched across the canvas. Toggling it shows and hides the entire
            // panel.
            _root = new GameObject("Root", typeof(RectTransform));
            _root.transform.SetParent(_canvasGo.transform, false);
            RectTransform rootRect = _root.GetComponent<RectTransform>();
            rootRect.anchorMin = Vector2.zero;
            rootRect.anchorMax = Vector2.one;
            rootRect.offsetMin = Vector2.zero;
            rootRect.offsetMax = Vector2.zero;
            _root.transform.SetAsLastSibling();

            // Unity UI needs an EventSystem to deliver clicks and typing. One is created only when
            // the scene has none, and it is kept across loads.
            if (EventSystem.current == null)
            {
                GameObject eventSystem = new GameObject("NorvetecEventSystem");
                UnityEngine.Object.DontDestroyOnLoad(eventSystem);
                eventSystem.AddComponent<EventSystem>();
                eventSystem.AddComponent<StandaloneInputModule>();
            }

            GameObject panel = new GameObject("Panel", typeof(RectTransform));
            panel.transform.SetParent(_root.transform, false);
            RectTransform panelRect = panel.GetComponent<RectTransform>();
            panelRect.anchorMin = new Vector2(0.5f, 0.5f);
            panelRect.anchorMax = new Vector2(0.5f, 0.5f);
            panelRect.pivot = new Vector2(0.5f, 0.5f);
            // A fixed 680x660 panel centered on screen. All header and footer offsets below are
            // measured inside it.
            panelRect.sizeDelta = new Vector2(680f, 660f);
            Image panelImage = panel.AddComponent<Image>();
            if (panelSprite != null)
            {
                panelImage.sprite = panelSprite;
                // Sliced mode keeps the sprite's borders at their size while its middle stretches
                // to fill the panel. ParchmentTint warms the sprite's colors.
                panelImage.type = Image.Type.Sliced;
                panelImage.color = ParchmentTint;
            }
            else
            {
                panelImage.color = FlatPanel;
            }

            _headerGroup = new GameObject("Header", typeof(RectTransform));
            _headerGroup.transform.SetParent(panel.transform, false);
            RectTransform headerRect = _headerGroup.GetComponent<RectTransform>();
            headerRect.anchorMin = new Vector2(0f, 1f);
            headerRect.anchorMax = new Vector2(1f, 1f);
            headerRect.pivot = new Vector2(0.5f, 1f);
            headerRect.anchoredPosition = Vector2.zero;
            // An 86 px band across the top. The title, subtitle and divider are stacked inside it
            // by fixed offsets.
            headerRect.sizeDelta = new Vector2(0f, 86f);

            GameObject title = new GameObject("Title", typeof(RectTransform));
            title.transform.SetParent(_headerGroup.transform, false);
            RectTransform titleRect = title.GetComponent<RectTransform>();
            titleRect.anchorMin = new Vector2(0f, 1f);
            titleRect.anchorMax = new Vector2(1f, 1f);
            titleRect.pivot = new Vector2(0.5f, 1f);
            // The title spans 10 to 46 px below the band's top, and it is 40 px narrower than the
            // band, which leaves 20 px on each side.
            titleRect.anchoredPosition = new Vector2(0f, -10f);
            titleRect.sizeDelta = new Vector2(-40f, 36f);
            _headerText = title.AddComponent<TextMeshProUGUI>();
            _headerText.font = _headerFont;
            if (_headerFont == _bodyFont) _headerText.fontSharedMaterial = _bodyMaterial;
            _headerText.fontSize = 24f;
            _headerText.color = _darkText ? DarkTitle : Gold;
            _headerText.alignment = TextAlignmentOptions.Center;
            _headerText.textWrappingMode = TextWrappingModes.Normal;

            GameObject subtitle = new GameObject("Subtitle", typeof(RectTransform));
            subtitle.transform.SetParent(_headerGroup.transform, false);
            RectTransform subtitleRect = subtitle.GetComponent<RectTransform>();
            subtitleRect.anchorMin = new Vector2(0f, 1f);
            subtitleRect.anchorMax = new Vector2(1f, 1f);
            subtitleRect.pivot = new Vector2(0.5f, 1f);
            // The subtitle starts exactly where the title ends, at 46 px, and runs to 68 px.
            subtitleRect.anchoredPosition = new Vector2(0f, -46f);
            subtitleRect.sizeDelta = new Vector2(-40f, 22f);
            _subHeaderText = subtitle.AddComponent<TextMeshProUGUI>();
            _subHeaderText.font = _bodyFont;
            _subHeaderText.fontSharedMaterial = _bodyMaterial;
            _subHeaderText.fontSize = 15f;
            _subHeaderText.color = _darkText ? DarkSubtitle : DimParchment;
            _subHeaderText.alignment = TextAlignmentOptions.Center;
            _subHeaderText.textWrappingMode = TextWrappingModes.Normal;

            GameObject divider = new GameObject("Divider", typeof(RectTransform));
            divider.transform.SetParent(_headerGroup.transform, false);
            RectTransform dividerRect = divider.GetComponent<RectTransform>();
            dividerRect.anchorMin = new Vector2(0f, 1f);
            dividerRect.anchorMax = new Vector2(1f, 1f);
            dividerRect.pivot = new Vector2(0.5f, 1f);
            // The divider sits 74 to 76 px down, inset 24 px on each side.
            dividerRect.anchoredPosition = new Vector2(0f, -74f);
            dividerRect.sizeDelta = new Vector2(-48f, 2f);
            divider.AddComponent<Image>().color = DividerBrown;

            GameObject scrollView = new GameObject("ScrollView", typeof(RectTransform));
            scrollView.transform.SetParent(panel.transform, false);
            RectTransform scrollRect = scrollView.GetComponent<RectTransform>();
            scrollRect.anchorMin = Vector2.zero;
            scrollRect.anchorMax = Vector2.one;
            // The view is inset 20 px at the sides and 92 px from the top, which clears the 86 px
            // header band. It sits 58 px from the bottom, which clears the close frame whose top
            // is at 12 + 40 = 52 px.
            scrollRect.offsetMin = new Vector2(20f, 58f);
            scrollRect.offsetMax = new Vector2(-20f, -92f);
            // RectMask2D clips the scrolling content to the view's rectangle.
            scrollView.AddComponent<RectMask2D>();
            // A fully transparent raycast target gives the ScrollRect a hit surface across empty
            // areas, so the wheel and dragging work anywhere over the view.
            Image scrollHitArea = scrollView.AddComponent<Image>();
            scrollHitArea.color = new Color(0f, 0f, 0f, 0f);
            scrollHitArea.raycastTarget = true;

            GameObject content = new GameObject("Content", typeof(RectTransform));
            content.transform.SetParent(scrollView.transform, false);
            RectTransform contentRect = content.GetComponent<RectTransform>();
            contentRect.anchorMin = new Vector2(0f, 1f);
            contentRect.anchorMax = new Vector2(1f, 1f);
            contentRect.pivot = new Vector2(0.5f, 1f);
            contentRect.anchoredPosition = Vector2.zero;
            // Content is pinned to the top and grows downward. The fitter sets its height to the
            // layout's preferred height, which is the extent the ScrollRect scrolls over.
            contentRect.sizeDelta = new Vector2(0f, 10f);
            ContentSizeFitter contentFitter = content.AddComponent<ContentSizeFitter>();
            contentFitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            contentFitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            VerticalLayoutGroup contentLayout = content.AddComponent<VerticalLayoutGroup>();
            contentLayout.padding = new RectOffset(10, 10, 6, 6);
            contentLayout.spacing = 8f;
            contentLayout.childControlWidth = true;
            contentLayout.childControlHeight = true;
            contentLayout.childForceExpandWidth = true;
            contentLayout.childForceExpandHeight = false;

            // The body text is the first child, and the roster and ranks sections are added after
            // it, so sibling order places them below the text.
            GameObject bodyGo = new GameObject("Text", typeof(RectTransform));
            bodyGo.transform.SetParent(content.transform, false);
            bodyGo.AddComponent<LayoutElement>().flexibleWidth = 1f;
            _bodyText = bodyGo.AddComponent<TextMeshProUGUI>();
            _bodyText.font = _bodyFont;
            _bodyText.fontSharedMaterial = _bodyMaterial;
            _bodyText.fontSize = 17f;
            _bodyText.color = _darkText ? DarkBody : Parchment;
            _bodyText.alignment = TextAlignmentOptions.TopLeft;
            _bodyText.textWrappingMode = TextWrappingModes.Normal;

            _scroll = scrollView.AddComponent<ScrollRect>();
            _scroll.content = contentRect;
            _scroll.viewport = (RectTransform)scrollView.transform;
            _scroll.horizontal = false;
            _scroll.vertical = true;
            // Clamped movement stops scrolling at the content's edges with no elastic overshoot.
            _scroll.movementType = ScrollRect.MovementType.Clamped;
            _scroll.scrollSensitivity = 24f;

            // Both sections start empty and inactive. The vertical layout skips inactive children,
            // so the sections take no space until they are filled.
            BuildRosterGroup(content.transform);
            BuildRanksGroup(content.transform);

            GameObject closeFrame = new GameObject("CloseFrame", typeof(RectTransform));
            closeFrame.transform.SetParent(panel.transform, false);
            RectTransform closeFrameRect = closeFrame.GetComponent<RectTransform>();
            closeFrameRect.anchorMin = new Vector2(0.5f, 0f);
            closeFrameRect.anchorMax = new Vector2(0.5f, 0f);
            closeFrameRect.pivot = new Vector2(0.5f, 0f);
            closeFrameRect.anchoredPosition = new Vector2(0f, 12f);
            // A 154x40 frame with a 150x36 button centered inside leaves a 2 px DividerBrown
            // border around the button.
            closeFrameRect.sizeDelta = new Vector2(154f, 40f);
            closeFrame.AddComponent<Image>().color = DividerBrown;

            GameObject closeButton = new GameObject("CloseButton", typeof(RectTransform));
            closeButton.transform.SetParent(closeFrame.transform, false);
            RectTransform closeRect = closeButton.GetComponent<RectTransform>();
            closeRect.anchorMin = new Vector2(0.5f, 0.5f);
            closeRect.anchorMax = new Vector2(0.5f, 0.5f);
            closeRect.pivot = new Vector2(0.5f, 0.5f);
            closeRect.anchoredPosition = Vector2.zero;
            closeRect.sizeDelta = new Vector2(150f, 36f);
            closeButton.AddComponent<Image>().color = ButtonBrown;
            // The Close button calls Hide, the same path as a second Escape.
            closeButton.AddComponent<Button>().onClick.AddListener(Hide);

            GameObject closeTextGo = new GameObject("Text", typeof(RectTransform));
            closeTextGo.transform.SetParent(closeButton.transform, false);
            RectTransform closeTextRect = closeTextGo.GetComponent<RectTransform>();
            closeTextRect.anchorMin = Vector2.zero;
            closeTextRect.anchorMax = Vector2.one;
            closeTextRect.offsetMin = Vector2.zero;
            closeTextRect.offsetMax = Vector2.zero;
            TextMeshProUGUI closeText = closeTextGo.AddComponent<TextMeshProUGUI>();
            closeText.font = _headerFont;
            if (_headerFont == _bodyFont) closeText.fontSharedMaterial = _bodyMaterial;
            closeText.text = "Close";
            closeText.fontSize = 17f;
            closeText.alignment = TextAlignmentOptions.Center;
            // The close label stays Parchment in both themes because it sits on the dark
            // ButtonBrown fill.
            closeText.color = Parchment;

            // The panel is built hidden. Only ShowInternal activates it.
            _root.SetActive(false);
        }

        internal static void ShowRoster(List<RosterRow> rows, bool canPromote, bool canKick)
        {
            try
            {
                // This refills the roster section only. It neither builds nor shows the panel, so
                // it does nothing until a build has happened.
                if (_instance == null || _instance._rosterGroup == null) return;
                _instance.RebuildRoster(rows, canPromote, canKick);
                // Forces layout now so the new rows are measured this frame rather than on the
                // next canvas update.
                Canvas.ForceUpdateCanvases();
            }
            catch (Exception ex)
            {
                if (GuildService.Log != null) GuildService.Log.LogWarning("[Guilds] Roster rows failed: " + ex.Message);
            }
        }

        internal static void ClearRoster()
        {
            try
            {
                if (_instance == null || _instance._rosterGroup == null) return;
                // Clears the rows and hides the section. The rest of the panel is untouched.
                ClearChildren(_instance._rosterGroup.transform);
                _instance._rosterGroup.SetActive(false);
            }
            catch (Exception) { }
        }

        private static void ClearChildren(Transform parent)
        {
            // The loop runs backwards because detaching shrinks childCount. Destroy completes only
            // after the current frame's update, so each child is detached first to keep the
            // immediate layout pass from still counting the old rows.
            for (int i = parent.childCount - 1; i >= 0; i--)
            {
                Transform child = parent.GetChild(i);
                child.SetParent(null);
                UnityEngine.Object.Destroy(child.gameObject);
            }
        }

        private void RebuildRoster(List<RosterRow> rows, bool canPromote, bool canKick)
        {
            ClearChildren(_rosterGroup.transform);
            // A null or empty list leaves the section cleared and hidden, with no heading.
            if (rows == null || rows.Count == 0)
            {
                _rosterGroup.SetActive(false);
                return;
            }

            _rosterGroup.SetActive(true);
            bool anyAction = canPromote | canKick;
            // The heading's legend appears only when at least one action is allowed, because only
            // then do rows carry buttons.
            TextMeshProUGUI heading = AddRosterText(_rosterGroup.transform,
                "<b>Roster</b>" + (anyAction ? "   + promote   - demote   X kick" : string.Empty),
                16, _darkText ? DarkBody : Parchment);
            heading.alignment = TextAlignmentOptions.TopLeft;

            // One row per entry, in list order.
            foreach (RosterRow row in rows)
                AddRosterRow(row, canPromote, canKick);
        }

        /// <summary>
        /// Label factory shared by roster rows, rank headings, input texts and small buttons. A
        /// null text becomes empty, and every label gets the body font and material.
        /// </summary>
        private TextMeshProUGUI AddRosterText(Transform parent, string text, int size, Color color)
        {
            GameObject go = new GameObject("Label", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            TextMeshProUGUI label = go.AddComponent<TextMeshProUGUI>();
            label.font = _bodyFont;
            label.fontSharedMaterial = _bodyMaterial;
            label.fontSize = size;
            label.color = color;
            label.textWrappingMode = TextWrappingModes.Normal;
            label.text = text ?? string.Empty;
            return label;
        }

        private void AddRosterRow(RosterRow row, bool canPromote, bool canKick)
        {
            GameObject rowGo = new GameObject("Row", typeof(RectTransform));
            rowGo.transform.SetParent(_rosterGroup.transform, false);
            // The label takes the flexible width, and the buttons keep a fixed 40 px minimum at
            // the right end of the row.
            HorizontalLayoutGroup layout = rowGo.AddComponent<HorizontalLayoutGroup>();
            layout.spacing = 6f;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            LayoutElement rowElement = rowGo.AddComponent<LayoutElement>();
            rowElement.minHeight = 32f;
            rowElement.flexibleWidth = 1f;

            string text;
            // Online rows color only the name by rank. Offline rows wrap the whole line in grey,
            // which replaces any rank color. Example: Away "2h" gives "away 2h", and an empty Away
            // gives just "away".
            if (row.Online)
            {
                string hex = RankColorHex(row.Rank);
                text = (hex != null ? "<color=" + hex + ">" + row.Name + "</color>" : row.Name) + "  -  " + row.Rank;
            }
            else
            {
                string away = string.IsNullOrEmpty(row.Away) ? "away" : "away " + row.Away;
                text = "<color=#8B8578>" + row.Name + "  -  " + row.Rank + "  · " + away + "</color>";
            }

            TextMeshProUGUI label = AddRosterText(rowGo.transform, text, 16, _darkText ? DarkBody : Parchment);
            label.alignment = TextAlignmentOptions.MidlineLeft;
            LayoutElement labelElement = label.gameObject.AddComponent<LayoutElement>();
            labelElement.flexibleWidth = 1f;
            labelElement.minHeight = 28f;

            // Copied into a local so each button's lambda sends this row's name.
            string target = row.Name;
            // Both "+" and "-" depend on canPromote; "X" depends on canKick alone.
            if (canPromote)
                AddRowButton(rowGo.transform, "+", () => GuildService.PanelRosterAction("promote", target));
            if (canPromote)
                AddRowButton(rowGo.transform, "-", () => GuildService.PanelRosterAction("demote", target));
            if (canKick)
                AddRowButton(rowGo.transform, "X", () => GuildService.PanelRosterAction("kick", target));
        }

        private void AddRowButton(Transform parent, string label, UnityAction onClick)
        {
            GameObject go = new GameObject("Btn", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            // Fixed 40 px minimum width with no flexible width, so the row's label absorbs any
            // extra space.
            LayoutElement element = go.AddComponent<LayoutElement>();
            element.minWidth = 40f;
            element.minHeight = 28f;
            element.flexibleWidth = 0f;
            go.AddComponent<Image>().color = ButtonBrown;
            go.AddComponent<Button>().onClick.AddListener(onClick);

            GameObject textGo = new GameObject("Text", typeof(RectTransform));
            textGo.transform.SetParent(go.transform, false);
            RectTransform textRect = textGo.GetComponent<RectTransform>();
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = Vector2.zero;
            textRect.offsetMax = Vector2.zero;
            TextMeshProUGUI text = textGo.AddComponent<TextMeshProUGUI>();
            text.font = _bodyFont;
            text.fontSharedMaterial = _bodyMaterial;
            text.text = label;
            text.fontSize = 15f;
            text.alignment = TextAlignmentOptions.Center;
            text.color = Parchment;
        }

        private void BuildRosterGroup(Transform content)
        {
            // The fitter makes the group's height follow its rows, which the outer content layout
            // then stacks below the body text.
            _rosterGroup = new GameObject("Roster", typeof(RectTransform));
            _rosterGroup.transform.SetParent(content, false);
            VerticalLayoutGroup layout = _rosterGroup.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(10, 10, 6, 6);
            layout.spacing = 2f;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            ContentSizeFitter fitter = _rosterGroup.AddComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            _rosterGroup.SetActive(false);
        }

        /// <summary>
        /// The field's own rect serves as its text viewport. The text and placeholder are inset 8
        /// px on each side. Every field is registered in _inputs so focus checks and Escape can
        /// find it.
        /// </summary>
        private TMP_InputField AddInput(Transform parent, float width, string initial, string placeholderText, int charLimit, bool integerOnly)
        {
            GameObject go = new GameObject("Input", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            LayoutElement element = go.AddComponent<LayoutElement>();
            element.minWidth = width;
            element.minHeight = 28f;
            element.flexibleWidth = 0f;
            go.AddComponent<Image>().color = InputBg;

            TextMeshProUGUI text = AddRosterText(go.transform, string.Empty, 15, Parchment);
            RectTransform textRect = text.rectTransform;
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = new Vector2(8f, 0f);
            textRect.offsetMax = new Vector2(-8f, 0f);

            TextMeshProUGUI placeholder = AddRosterText(go.transform, placeholderText ?? string.Empty, 15, DimParchment);
            RectTransform placeholderRect = placeholder.rectTransform;
            placeholderRect.anchorMin = Vector2.zero;
            placeholderRect.anchorMax = Vector2.one;
            placeholderRect.offsetMin = new Vector2(8f, 0f);
            placeholderRect.offsetMax = new Vector2(-8f, 0f);

            TMP_InputField input = go.AddComponent<TMP_InputField>();
            input.textViewport = go.GetComponent<RectTransform>();
            input.textComponent = text;
            input.placeholder = placeholder;
            input.characterLimit = charLimit;
            // The IntegerNumber content type limits typing to an integer. The range is still
            // checked on submit.
            if (integerOnly)
                input.contentType = TMP_InputField.ContentType.IntegerNumber;
            input.text = initial ?? string.Empty;
            _inputs.Add(input);
            return input;
        }

        /// <summary>
        /// Same shape as AddRowButton, but the caller chooses the width and the label comes from
        /// AddRosterText.
        /// </summary>
        private void AddSmallButton(Transform parent, string label, float width, UnityAction onClick)
        {
            GameObject go = new GameObject("Btn", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            LayoutElement element = go.AddComponent<LayoutElement>();
            element.minWidth = width;
            element.minHeight = 28f;
            element.flexibleWidth = 0f;
            go.AddComponent<Image>().color = ButtonBrown;
            go.AddComponent<Button>().onClick.AddListener(onClick);

            TextMeshProUGUI text = AddRosterText(go.transform, label, 15, Parchment);
            text.alignment = TextAlignmentOptions.Center;
            RectTransform textRect = text.rectTransform;
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = Vector2.zero;
            textRect.offsetMax = Vector2.zero;
        }

        internal static void ShowRanks(List<RankRow> rows)
        {
            try
            {
                // Mirror of ShowRoster for the ranks section: it refills the section without
                // building or showing the panel.
                if (_instance == null || _instance._ranksGroup == null) return;
                _instance.RebuildRanks(rows);
                Canvas.ForceUpdateCanvases();
            }
            catch (Exception ex)
            {
                if (GuildService.Log != null) GuildService.Log.LogWarning("[Guilds] Rank rows failed: " + ex.Message);
            }
        }

        internal static void ClearRanks()
        {
            try
            {
                // This leaves _inputs as it is. Its destroyed fields read as null in later focus
                // checks and are skipped.
                if (_instance == null || _instance._ranksGroup == null) return;
                ClearChildren(_instance._ranksGroup.transform);
                _instance._ranksGroup.SetActive(false);
            }
            catch (Exception) { }
        }

        private void BuildRanksGroup(Transform content)
        {
            _ranksGroup = new GameObject("Ranks", typeof(RectTransform));
            _ranksGroup.transform.SetParent(content, false);
            VerticalLayoutGroup layout = _ranksGroup.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(10, 10, 6, 6);
            layout.spacing = 4f;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            ContentSizeFitter fitter = _ranksGroup.AddComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            _ranksGroup.SetActive(false);
        }

        private void RebuildRanks(List<RankRow> rows)
        {
            ClearChildren(_ranksGroup.transform);
            // Emptied first so only the fields about to be rebuilt count for focus and Escape. An
            // empty list leaves no fields at all.
            _inputs.Clear();
            if (rows == null || rows.Count == 0)
            {
                _ranksGroup.SetActive(false);
                return;
            }

            _ranksGroup.SetActive(true);
            // Order inside the section: heading, then the create row, then one block per rank in
            // list order.
            AddRosterText(_ranksGroup.transform, "<b>Ranks</b>   tap a chip to toggle", 16, _darkText ? DarkBody : Parchment);
            AddCreateRow();
            foreach (RankRow row in rows)
                AddRankBlock(row);
        }

        private void AddCreateRow()
        {
            GameObject rowGo = AddChipRow(_ranksGroup.transform);
            // The name field is 170 px wide and capped at GuildService.MaxNameLength. The tier
            // field is 56 px wide and limited to 3 characters.
            TMP_InputField nameInput = AddInput(rowGo.transform, 170f, string.Empty, "new rank name", GuildService.MaxNameLength, false);
            TMP_InputField tierInput = AddInput(rowGo.transform, 56f, string.Empty, "tier", 3, true);
            // Captures both fields, so submit reads their text at the moment it fires, not at
            // build time.
            UnityAction submit = () => SubmitCreate(nameInput, tierInput);
            // Submitting either field with Enter also submits the row. Leaving it otherwise (clicking
            // away, such as onto the Create button) does not, so each step asks once.
            nameInput.onSubmit.AddListener(ignored => submit());
            tierInput.onSubmit.AddListener(ignored => submit());
            AddSmallButton(rowGo.transform, "Create", 76f, submit);
        }

        private void SubmitCreate(TMP_InputField nameInput, TMP_InputField tierInput)
        {
            string name = null;
            string tierText = null;
            try
            {
                // Reading the fields' text is guarded; if it throws, nothing is sent.
                if (nameInput != null) name = nameInput.text;
                if (tierInput != null) tierText = tierInput.text;
            }
            catch (Exception) { return; }

            if (string.IsNullOrWhiteSpace(name))
            {
                GuildService.Print("Rank name cannot be empty.");
                return;
            }

            int tier;
            // Example: "50" passes. "0", "100", "abc" and an empty field all print the tier
            // message. The tier text is trimmed before parsing, and the name is trimmed before
            // sending.
            if (!int.TryParse((tierText ?? string.Empty).Trim(), out tier) || tier < 1 || tier > 99)
            {
                GuildService.Print("Tier must be a number 1-99 (member=0, officer=50, founder=100).");
                return;
            }

            GuildService.PanelRankCreate(name.Trim(), tier);
        }

        private void AddRankBlock(RankRow row)
        {
            GameObject block = new GameObject("Rank", typeof(RectTransform));
            block.transform.SetParent(_ranksGroup.transform, false);
            // Each rank becomes a vertical block: a heading, two chip rows, and a rename row.
            VerticalLayoutGroup layout = block.AddComponent<VerticalLayoutGroup>();
            layout.spacing = 3f;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            block.AddComponent<LayoutElement>().flexibleWidth = 1f;

            string hex = RankColorHex(row.Name);
            // Example: a rank named Officer at tier 50 reads "Officer  (tier 50)", with the name
            // in the rank's color.
            string heading = (hex != null ? "<color=" + hex + ">" + row.Name + "</color>" : row.Name) + "  (tier " + row.Tier + ")";
            AddRosterText(block.transform, heading, 16, _darkText ? DarkBody : Parchment);

            GameObject firstChips = AddChipRow(block.transform);
            GameObject secondChips = AddChipRow(block.transform);
            string rankName = row.Name;
            // Each permission's bit is tested against the rank's Perms mask. Example: Perms 5
            // lights the chips whose bits are 1 and 4.
            for (int i = 0; i < GuildService.PermissionNames.Length; i++)
            {
                string permName = GuildService.PermissionNames[i].Key;
                int bit = (int)GuildService.PermissionNames[i].Value;
                bool on = (row.Perms & bit) != 0;
                // The first four permissions fill the first chip row and the rest go to the
                // second. The lambda sends the opposite of the state captured at build, so a
                // chip's color and its click stay as built until ShowRanks rebuilds the section.
                AddChip((i < 4 ? firstChips : secondChips).transform, permName, on,
                    () => GuildService.PanelRankPerm(rankName, permName, !on));
            }

            GameObject renameRow = AddChipRow(block.transform);
            // Prefilled with the current name, so an untouched field submits nothing.
            TMP_InputField renameInput = AddInput(renameRow.transform, 170f, rankName, "rename to...", GuildService.MaxNameLength, false);
            UnityAction submitRename = () => SubmitRename(rankName, renameInput);
            renameInput.onSubmit.AddListener(ignored => submitRename());
            AddSmallButton(renameRow.transform, "OK", 44f, submitRename);
            // Del calls PanelRankDelete directly with the captured name.
            AddSmallButton(renameRow.transform, "Del", 44f, () => GuildService.PanelRankDelete(rankName));
        }

        private void SubmitRename(string oldName, TMP_InputField renameInput)
        {
            string newName = null;
            try
            {
                if (renameInput != null) newName = renameInput.text;
            }
            catch (Exception) { return; }

            // Empty input, or a name equal to the old one ignoring case, returns without sending.
            // Example: "officer" for Officer sends nothing, while " Guard " is trimmed to "Guard"
            // and sent.
            if (string.IsNullOrWhiteSpace(newName) || string.Equals(newName.Trim(), oldName, StringComparison.OrdinalIgnoreCase))
                return;

            GuildService.PanelRankRename(oldName, newName.Trim());
        }

        private GameObject AddChipRow(Transform parent)
        {
            GameObject go = new GameObject("Chips", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            // Horizontal row with a 28 px minimum height, shared by chips, inputs and small
            // buttons.
            HorizontalLayoutGroup layout = go.AddComponent<HorizontalLayoutGroup>();
            layout.spacing = 6f;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            LayoutElement element = go.AddComponent<LayoutElement>();
            element.minHeight = 28f;
            element.flexibleWidth = 1f;
            return go;
        }

        private void AddChip(Transform parent, string label, bool on, UnityAction onClick)
        {
            GameObject go = new GameObject("Chip", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            LayoutElement element = go.AddComponent<LayoutElement>();
            element.minWidth = 72f;
            element.minHeight = 26f;
            element.flexibleWidth = 0f;
            // Both the fill and the text color reflect the state passed in when the chip was
            // built.
            go.AddComponent<Image>().color = on ? ChipOn : ChipOff;
            go.AddComponent<Button>().onClick.AddListener(onClick);

            GameObject textGo = new GameObject("Text", typeof(RectTransform));
            textGo.transform.SetParent(go.transform, false);
            RectTransform textRect = textGo.GetComponent<RectTransform>();
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = Vector2.zero;
            textRect.offsetMax = Vector2.zero;
            TextMeshProUGUI text = textGo.AddComponent<TextMeshProUGUI>();
            text.font = _bodyFont;
            text.fontSharedMaterial = _bodyMaterial;
            text.text = label;
            text.fontSize = 14f;
            text.alignment = TextAlignmentOptions.Center;
            text.color = on ? Parchment : DimParchment;
        }

        private void ShowInternal(string title, string subtitle, string body)
        {
            // With no title the whole header group is hidden. Its old title and subtitle text stay
            // in place but are not shown.
            bool hasTitle = !string.IsNullOrEmpty(title);
            _headerGroup.SetActive(hasTitle);
            if (hasTitle)
            {
                _headerText.text = title;
                _subHeaderText.text = subtitle ?? string.Empty;
            }
            _bodyText.text = body ?? string.Empty;
            // Layout is forced before the scroll reset so the content height already matches the
            // new text and position 1 lands at the top.
            Canvas.ForceUpdateCanvases();
            if (_scroll != null)
                _scroll.verticalNormalizedPosition = 1f;

            // Cursor state and camera capture are saved only when the panel goes from closed to
            // open.
            bool wasOpen = _root.activeSelf;
            _root.SetActive(true);
            if (!wasOpen)
            {
                _cursorWasVisible = Cursor.visible;
                _priorLockState = Cursor.lockState;
                SetMouseCapture(false);
            }
            // The cursor is forced visible and unlocked on every show, including one that only
            // replaces text in an open panel.
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;

            if (GuildService.Log != null)
            {
                RectTransform rootRect = (RectTransform)_root.transform;
                // Logs sizes, fonts, sprite and theme on every show. Theme reads light-bg when
                // dark text was chosen.
                GuildService.Log.LogInfo("[Guilds] Info panel shown. Root rect: " + rootRect.rect
                    + " Screen: " + Screen.width + "x" + Screen.height
                    + " HeaderFont: " + (_headerFont != null ? _headerFont.name : "null")
                    + " BodyFont: " + (_bodyFont != null ? _bodyFont.name : "null")
                    + " PanelSprite: " + _panelSpriteName
                    + " Theme: " + (_darkText ? "light-bg" : "dark-bg"));
            }
        }

        private void Hide()
        {
            // The early return makes closing idempotent, so the saved state is restored only once
            // per open.
            if (_root == null || !_root.activeSelf) return;
            _root.SetActive(false);
            // Camera capture is restored before the cursor fields are put back to their saved
            // values.
            SetMouseCapture(true);
            Cursor.visible = _cursorWasVisible;
            Cursor.lockState = _priorLockState;
        }

        private void Update()
        {
            // Runs only while the panel is open.
            if (_root == null || !_root.activeSelf) return;

            EnforceCursor();
            // Once Chat.instance is gone, the panel closes itself.
            if (Chat.instance == null)
            {
                Hide();
                return;
            }

            if (Input.GetKeyDown(KeyCode.Escape))
            {
                // Escape with a focused field only defocuses it and ends the frame's handling
                // there.
                if (DefocusInput()) return;
                Hide();
            }
        }

        private void LateUpdate()
        {
            if (_root == null || !_root.activeSelf) return;
            // Reapplied after the Update stage, so the cursor is free at the end of each frame
            // even if other scripts changed it earlier in the frame.
            EnforceCursor();
        }

        private void EnforceCursor()
        {
            try
            {
                // Goes through ZCursor first. If that throws, Unity's Cursor is set directly.
                ZCursor.Show();
                ZCursor.LockState = CursorLockMode.None;
                Cursor.visible = true;
            }
            catch (Exception)
            {
                Cursor.visible = true;
                Cursor.lockState = CursorLockMode.None;
            }
        }

        /// <summary>
        /// One roster line. A null name or rank becomes "?", and a null away text becomes empty.
        /// </summary>
        internal struct RosterRow
        {
            public readonly string Name;
            public readonly string Rank;
            public readonly bool Online;
            public readonly string Away;

            /// <summary>
            /// No away text, so an offline row shows plain "away".
            /// </summary>
            public RosterRow(string name, string rank, bool online) : this(name, rank, online, string.Empty)
            {
            }

            public RosterRow(string name, string rank, bool online, string away)
            {
                Name = name ?? "?";
                Rank = rank ?? "?";
                Online = online;
                Away = away ?? string.Empty;
            }
        }

        /// <summary>
        /// One rank. Perms is a bit mask tested against the bits in GuildService.PermissionNames,
        /// and a null name becomes "?".
        /// </summary>
        internal struct RankRow
        {
            public readonly string Name;
            public readonly int Tier;
            public readonly int Perms;

            public RankRow(string name, int tier, int perms)
            {
                Name = name ?? "?";
                Tier = tier;
                Perms = perms;
            }
        }
    }
}
