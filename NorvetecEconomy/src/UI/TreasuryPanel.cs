/*
 * Builds and runs a treasury modal whose UI is created at runtime. A static entry point creates
 * one persistent host and its canvas, then shows the panel in a loading state. When the server
 * reply for the same treasury id arrives, the panel fills in the balance. Deposit and withdraw
 * clicks check the typed amount and send requests through EconomyService; their results update the
 * status line and request a fresh balance. Two Harmony prefixes read the same static instance to
 * block player input and the chat key while the panel is up. Cursor and camera mouse-capture state
 * are saved by ShowInternal and restored by Hide, so those two must pair.
 */
using System;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Norvetec.Economy.UI;

// Treasury modal: opens when the player interacts with a treasury chest.
// Reply-driven -- OpenLoading() shows "Loading..." until the balance reply arrives.
//
// Input capture:
// * Free the cursor while the panel is open and restore it on close.
// * Flip GameCamera.m_mouseCapture so button presses are not taken by the camera.
// * Prefix Player.TakeInput / PlayerController.TakeInput: when the panel is
//   open, force the result to false so clicks do not turn into attacks.
// * Esc closes the panel; while the amount field is focused, the first Esc only
//   unfocuses the field and a second Esc closes the panel.
internal class TreasuryPanel : MonoBehaviour
{
    /// <summary>
    /// Single shared panel; every static entry point and both Harmony prefixes read it, and it
    /// stays null until EnsureInstance first runs.
    /// </summary>
    private static TreasuryPanel _instance;

    /// <summary>
    /// Top-level canvas object; Build destroys and replaces it on each rebuild, so only one overlay
    /// canvas exists at a time.
    /// </summary>
    private GameObject _canvasGo;
    /// <summary>
    /// Full-screen child of the canvas whose active flag is the panel's open state, as read by
    /// IsOpen, Update, Hide and the reply handlers.
    /// </summary>
    private GameObject _root;

    private TextMeshProUGUI _titleText;
    private TextMeshProUGUI _balanceText;
    private TextMeshProUGUI _statusText;
    private TMP_InputField _amountInput;
    /// <summary>
    /// Kept as a GameObject so the withdraw button can be shown only when the latest successful
    /// balance reply allows it.
    /// </summary>
    private GameObject _withdrawButtonGo;

    /// <summary>
    /// Cursor state saved by ShowInternal when the panel goes from closed to open, and written back
    /// by Hide.
    /// </summary>
    private bool _cursorWasVisible;
    private CursorLockMode _priorLockState;
    /// <summary>
    /// True only while this panel has turned camera mouse capture off; it guards the restore so
    /// Hide never writes a value it did not save.
    /// </summary>
    private bool _mouseCaptureFlipped;
    private bool _priorMouseCapture;
    /// <summary>
    /// Id of the treasury currently shown; replies for other ids are dropped, and deposit, withdraw
    /// and the refresh after a successful action all send this id.
    /// </summary>
    private string _currentTreasuryId;

    /// <summary>
    /// Each Harmony instance is created on first use and reused by later apply calls through the
    /// null-coalescing assignment.
    /// </summary>
    private static Harmony _takeInputHarmony;
    private static Harmony _chatHarmony;

    private static readonly Color PanelBg = new(0.07f, 0.06f, 0.05f, 0.93f);
    private static readonly Color TitleGold = new(0.91f, 0.76f, 0.35f);
    private static readonly Color BodyText = new(0.93f, 0.89f, 0.80f);
    private static readonly Color DimText = new(0.79f, 0.75f, 0.65f);
    private static readonly Color ButtonBrown = new(0.28f, 0.19f, 0.11f, 1f);
    private static readonly Color ErrorRed = new(0.85f, 0.35f, 0.30f);
    private static readonly Color OkGreen = new(0.55f, 0.80f, 0.45f);

    // GameCamera.m_mouseCapture is private; we need it to stop the player's
    // mouse-down-on-the-button press from being taken by the camera.
    // Resolved lazily by reflection so a rename in a game update is skipped
    // instead of crashing.
    private static FieldInfo _mouseCaptureField;
    /// <summary>
    /// Set after the first lookup even when it returns null, so a missing field is looked up only
    /// once per session.
    /// </summary>
    private static bool _mouseCaptureResolved;

    internal static bool IsOpen()
    {
        // A failed Build leaves _root null, so the panel then reads as closed and neither prefix
        // blocks anything.
        return _instance != null && _instance._root != null && _instance._root.activeSelf;
    }

    internal static void ApplyTakeInputPatch()
    {
        // Any exception here, including one from either PatchTakeInput call, is logged as a
        // warning and not rethrown, so the game keeps running without the input block.
        try
        {
            _takeInputHarmony ??= new Harmony("com.norvetec.economy.treasury.takeinput");
            PatchTakeInput(typeof(Player), "Player::TakeInput");
            PatchTakeInput(typeof(PlayerController), "PlayerController::TakeInput");
        }
        catch (Exception ex)
        {
            EconomyPlugin.Log?
                .LogWarning($"[Economy] Treasury TakeInput patch failed - clicks may leak into attacks: {ex.Message}");
        }
    }

    private static void PatchTakeInput(Type type, string label)
    {
        // Looks up TakeInput on the exact type, public or not; if it is absent, only that type is
        // skipped with a warning and the other type is still tried.
        var target = type.GetMethod("TakeInput",
            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        if (target == null)
        {
            EconomyPlugin.Log?.LogWarning($"[Economy] {label} not found - melee leak may persist. Game may have updated.");
            return;
        }

        var prefix = typeof(TreasuryPanel).GetMethod(nameof(TakeInputPrefix),
            BindingFlags.Static | BindingFlags.NonPublic);
        // Both types share the same static prefix, so one IsOpen check governs player and
        // controller input alike.
        _takeInputHarmony.Patch(target, prefix: new HarmonyMethod(prefix));
    }

    // Return false to skip the original TakeInput and report no input while
    // the panel is open.
    private static bool TakeInputPrefix(ref bool __result)
    {
        // When the panel is closed, returning true lets the original TakeInput run and produce its
        // own result untouched.
        if (IsOpen())
        {
            __result = false;
            return false;
        }

        return true;
    }

    // While the Treasury amount field is focused, the chat key must not open
    // the chat input box. Returning false skips Chat.Update for that frame.
    internal static void ApplyChatEnterPatch()
    {
        try
        {
            _chatHarmony ??= new Harmony("com.norvetec.economy.treasury.chatenter");
            // Chat.Update is looked up the same way as TakeInput; if the method is missing, only a
            // warning is logged and chat stays unpatched.
            var target = typeof(Chat).GetMethod("Update",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (target == null)
            {
                EconomyPlugin.Log?.LogWarning("[Economy] Chat.Update not found - Enter may also open chat while typing an amount.");
                return;
            }

            var prefix = typeof(TreasuryPanel).GetMethod(nameof(ChatUpdatePrefix),
                BindingFlags.Static | BindingFlags.NonPublic);
            _chatHarmony.Patch(target, prefix: new HarmonyMethod(prefix));
        }
        catch (Exception ex)
        {
            EconomyPlugin.Log?.LogWarning($"[Economy] Treasury chat-enter patch failed: {ex.Message}");
        }
    }

    private static bool ChatUpdatePrefix()
    {
        try
        {
            // Blocks only the frame in which the chat button goes down while the amount field has
            // focus; with the panel open but the field unfocused, chat works as usual.
            if (_instance != null
                && _instance._root != null
                && _instance._root.activeSelf
                && _instance._amountInput != null
                && _instance._amountInput.isFocused
                && ZInput.GetButtonDown("Chat"))
            {
                return false;
            }
        }
        catch (Exception)
        {
        }

        // An exception during the check also lands here, so Chat.Update runs as usual.
        return true;
    }

    // Entry points

    internal static void OpenLoading(string treasuryId, string displayName)
    {
        try
        {
            // Builds the panel if needed; Build returns early when the chat output is unavailable
            // and leaves _root null, so the next check skips showing.
            EnsureInstance();
            if (_instance == null || _instance._root == null)
            {
                return;
            }

            // Calling again for another treasury while open reuses the panel, switches the tracked
            // id and resets the panel to loading.
            _instance.ShowInternal(treasuryId, displayName);
        }
        catch (Exception ex)
        {
            EconomyPlugin.Log?.LogWarning($"[Economy] Treasury panel failed to open: {ex}");
        }
    }

    internal static void OnBalanceReply(
        bool ok,
        string treasuryId,
        string displayName,
        string ownerKind,
        long balance,
        bool canWithdraw,
        string reason)
    {
        try
        {
            // A reply that arrives after the panel closed is ignored and is not kept for the next
            // open.
            if (_instance == null || _instance._root == null || !_instance._root.activeSelf)
            {
                return;
            }

            // Discard replies for a treasury other than the one currently shown.
            if (!string.Equals(_instance._currentTreasuryId, treasuryId, StringComparison.Ordinal))
            {
                // The id comparison is ordinal, so ids must match exactly, including case.
                return;
            }

            _instance.ApplyBalanceReply(ok, displayName, balance, canWithdraw, reason);
        }
        catch (Exception)
        {
        }
    }

    internal static void OnActionResult(bool ok, string reason)
    {
        try
        {
            if (_instance == null || _instance._root == null || !_instance._root.activeSelf)
            {
                return;
            }

            // The reason becomes the status line, green on success and red on failure; an empty
            // reason clears the line and sets the dim color.
            _instance.SetStatus(reason, ok);
            if (ok && !string.IsNullOrEmpty(_instance._currentTreasuryId))
            {
                // Refresh the balance after a successful deposit/withdraw.
                EconomyService.RequestTreasuryBalance(_instance._currentTreasuryId);
            }
        }
        catch (Exception)
        {
        }
    }

    // Creates the persistent host on first use and (re)builds the UI when
    // its root is missing.
    private static void EnsureInstance()
    {
        // A live instance with a built root needs nothing; an instance whose root is missing, as
        // after Build returned early, is rebuilt on this call.
        if (_instance != null && _instance._root != null)
        {
            return;
        }

        if (_instance == null)
        {
            // The host survives scene loads through DontDestroyOnLoad, and its Update drives the
            // Esc handling and the lost-chat check.
            var host = new GameObject("NorvetecTreasuryPanel");
            DontDestroyOnLoad(host);
            _instance = host.AddComponent<TreasuryPanel>();
        }

        _instance.Build();
    }

    // Build (programmatic UI -- no AssetBundle)

    private void Build()
    {
        // Borrow the chat terminal's font + material so the panel matches the
        // in-game HUD.
        if (Chat.instance == null || Chat.instance.m_output == null)
        {
            EconomyPlugin.Log?.LogWarning("[Economy] Chat.instance not ready - Treasury panel unavailable this session.");
            return;
        }

        // The chat output's font and material are reused for every label on the panel.
        var font = Chat.instance.m_output.font;
        var material = Chat.instance.m_output.fontSharedMaterial;

        if (_canvasGo != null)
        {
            Destroy(_canvasGo);
            _canvasGo = null;
        }

        // Parentless persistent canvas; any previous one is destroyed above.
        _canvasGo = new GameObject("NorvetecTreasuryCanvas", typeof(Canvas), typeof(GraphicRaycaster));
        DontDestroyOnLoad(_canvasGo);
        var canvas = _canvasGo.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // A high sorting order draws this overlay above canvases with lower orders.
        canvas.sortingOrder = 200;
        canvas.pixelPerfect = false;

        _root = new GameObject("Root", typeof(RectTransform));
        _root.transform.SetParent(_canvasGo.transform, false);
        var rootRt = _root.GetComponent<RectTransform>();
        // Stretched over the full screen with zero offsets; the root only holds the panel, so
        // deactivating it hides everything.
        rootRt.anchorMin = Vector2.zero;
        rootRt.anchorMax = Vector2.one;
        rootRt.offsetMin = Vector2.zero;
        rootRt.offsetMax = Vector2.zero;

        // Buttons and the input field need an EventSystem; create one if the
        // scene has none.
        if (EventSystem.current == null)
        {
            var esGo = new GameObject("NorvetecEconomyEventSystem");
            DontDestroyOnLoad(esGo);
            esGo.AddComponent<EventSystem>();
            esGo.AddComponent<StandaloneInputModule>();
        }

        // Panel itself.
        var panel = new GameObject("Panel", typeof(RectTransform));
        panel.transform.SetParent(_root.transform, false);
        var panelRt = panel.GetComponent<RectTransform>();
        panelRt.anchorMin = new Vector2(0.5f, 0.5f);
        panelRt.anchorMax = new Vector2(0.5f, 0.5f);
        panelRt.pivot = new Vector2(0.5f, 0.5f);
        // The panel is 360 by 300 pixels and centered on screen; its children are placed in pixels
        // from the panel's top edge, except Close, which is anchored to the bottom.
        panelRt.sizeDelta = new Vector2(360f, 300f);
        var panelImg = panel.AddComponent<Image>();
        panelImg.color = PanelBg;

        // Title (treasury display name).
        _titleText = AddText(panel.transform, font, material, 22, TitleGold, TextAlignmentOptions.Center,
            anchorMin: new Vector2(0f, 1f), anchorMax: new Vector2(1f, 1f),
            anchoredPos: new Vector2(0f, -14f), sizeDelta: new Vector2(-24f, 32f));

        // Balance label.
        _balanceText = AddText(panel.transform, font, material, 20, BodyText, TextAlignmentOptions.Center,
            anchorMin: new Vector2(0f, 1f), anchorMax: new Vector2(1f, 1f),
            anchoredPos: new Vector2(0f, -58f), sizeDelta: new Vector2(-24f, 30f));

        // Amount input (TMP_InputField).
        var amountRow = new GameObject("AmountRow", typeof(RectTransform));
        amountRow.transform.SetParent(panel.transform, false);
        var amountRowRt = amountRow.GetComponent<RectTransform>();
        amountRowRt.anchorMin = new Vector2(0.5f, 1f);
        amountRowRt.anchorMax = new Vector2(0.5f, 1f);
        amountRowRt.pivot = new Vector2(0.5f, 1f);
        // The row hangs 108 pixels below the panel top, between the balance label at 58 and the
        // buttons at 158.
        amountRowRt.anchoredPosition = new Vector2(0f, -108f);
        amountRowRt.sizeDelta = new Vector2(220f, 40f);

        var inputGo = new GameObject("AmountInput", typeof(RectTransform));
        inputGo.transform.SetParent(amountRow.transform, false);
        var inputRt = inputGo.GetComponent<RectTransform>();
        inputRt.anchorMin = Vector2.zero;
        inputRt.anchorMax = Vector2.one;
        inputRt.offsetMin = Vector2.zero;
        inputRt.offsetMax = Vector2.zero;
        var inputBg = inputGo.AddComponent<Image>();
        inputBg.color = new Color(0.15f, 0.13f, 0.11f, 1f);
        _amountInput = inputGo.AddComponent<TMP_InputField>();
        // The content type only limits entry to integers, which can still be zero or negative, so
        // TryReadAmount rejects those.
        _amountInput.contentType = TMP_InputField.ContentType.IntegerNumber;
        _amountInput.characterLimit = 9;  // Up to 999,999,999.

        // The input field needs a masked text viewport, a text child and a placeholder.
        var textArea = new GameObject("TextArea", typeof(RectTransform));
        textArea.transform.SetParent(inputGo.transform, false);
        var textAreaRt = textArea.GetComponent<RectTransform>();
        textAreaRt.anchorMin = Vector2.zero;
        textAreaRt.anchorMax = Vector2.one;
        textAreaRt.offsetMin = new Vector2(8f, 4f);
        textAreaRt.offsetMax = new Vector2(-8f, -4f);
        // RectMask2D clips the typed text to the padded area, 8 pixels in from the sides and 4
        // from the top and bottom.
        textArea.AddComponent<RectMask2D>();

        var placeholderGo = new GameObject("Placeholder", typeof(RectTransform));
        placeholderGo.transform.SetParent(textArea.transform, false);
        var placeholderRt = placeholderGo.GetComponent<RectTransform>();
        placeholderRt.anchorMin = Vector2.zero;
        placeholderRt.anchorMax = Vector2.one;
        placeholderRt.offsetMin = Vector2.zero;
        placeholderRt.offsetMax = Vector2.zero;
        var placeholder = placeholderGo.AddComponent<TextMeshProUGUI>();
        placeholder.font = font;
        placeholder.fontSharedMaterial = material;
        placeholder.text = "amount";
        placeholder.fontSize = 18f;
        placeholder.color = new Color(BodyText.r, BodyText.g, BodyText.b, 0.5f);
        placeholder.alignment = TextAlignmentOptions.Left | TextAlignmentOptions.Midline;

        var typedGo = new GameObject("Text", typeof(RectTransform));
        typedGo.transform.SetParent(textArea.transform, false);
        var typedRt = typedGo.GetComponent<RectTransform>();
        typedRt.anchorMin = Vector2.zero;
        typedRt.anchorMax = Vector2.one;
        typedRt.offsetMin = Vector2.zero;
        typedRt.offsetMax = Vector2.zero;
        var typed = typedGo.AddComponent<TextMeshProUGUI>();
        typed.font = font;
        typed.fontSharedMaterial = material;
        typed.fontSize = 18f;
        typed.color = BodyText;
        typed.alignment = TextAlignmentOptions.Left | TextAlignmentOptions.Midline;

        // The field renders typed input into textComponent, inside the viewport, and shows the
        // placeholder while the text is empty.
        _amountInput.textViewport = textAreaRt;
        _amountInput.textComponent = typed;
        _amountInput.placeholder = placeholder;

        // Deposit and Withdraw buttons side-by-side.
        AddButton(panel.transform, "Deposit", new Vector2(-58f, -158f), OnDepositClicked);
        // Withdraw is hidden on every open and appears only when a balance reply grants
        // withdrawal.
        _withdrawButtonGo = AddButton(panel.transform, "Withdraw", new Vector2(58f, -158f), OnWithdrawClicked);

        // Status line.
        _statusText = AddText(panel.transform, font, material, 15, DimText, TextAlignmentOptions.Center,
            anchorMin: new Vector2(0f, 1f), anchorMax: new Vector2(1f, 1f),
            anchoredPos: new Vector2(0f, -200f), sizeDelta: new Vector2(-24f, 40f));

        // Close button at the bottom.
        AddButton(panel.transform, "Close", new Vector2(0f, 16f), Hide, bottomAnchored: true);

        // The panel is built hidden; only ShowInternal activates it, and that also saves the
        // cursor state, so Hide always has a saved value to restore.
        _root.SetActive(false);
    }

    private TextMeshProUGUI AddText(
        Transform parent,
        TMP_FontAsset font,
        Material material,
        int size,
        Color color,
        TextAlignmentOptions alignment,
        Vector2 anchorMin,
        Vector2 anchorMax,
        Vector2 anchoredPos,
        Vector2 sizeDelta)
    {
        // Each label is pivoted at its top center, so anchoredPos.y is the distance from the
        // parent's top edge; a negative sizeDelta.x narrows the stretched width, so -24 leaves a
        // 12-pixel margin on each side.
        var go = new GameObject("Text", typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var rt = go.GetComponent<RectTransform>();
        rt.anchorMin = anchorMin;
        rt.anchorMax = anchorMax;
        rt.pivot = new Vector2(0.5f, 1f);
        rt.anchoredPosition = anchoredPos;
        rt.sizeDelta = sizeDelta;
        var text = go.AddComponent<TextMeshProUGUI>();
        text.font = font;
        text.fontSharedMaterial = material;
        text.fontSize = size;
        text.color = color;
        text.alignment = alignment;
        // Normal wrapping lets long names and status reasons break onto further lines inside the
        // rect.
        text.textWrappingMode = TextWrappingModes.Normal;
        return text;
    }

    private GameObject AddButton(
        Transform parent,
        string label,
        Vector2 anchoredPos,
        UnityAction onClick,
        bool bottomAnchored = false)
    {
        var go = new GameObject(label + "Button", typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var rt = go.GetComponent<RectTransform>();
        // Anchor and pivot share one point, top center or bottom center, so anchoredPos is
        // measured from that edge of the parent; Close at (0, 16) sits 16 pixels above the panel
        // bottom.
        var anchor = bottomAnchored ? new Vector2(0.5f, 0f) : new Vector2(0.5f, 1f);
        rt.anchorMin = anchor;
        rt.anchorMax = anchor;
        rt.pivot = anchor;
        rt.anchoredPosition = anchoredPos;
        rt.sizeDelta = new Vector2(108f, 34f);
        var img = go.AddComponent<Image>();
        img.color = ButtonBrown;

        var btn = go.AddComponent<Button>();
        // The listener is added once at build time; a rebuild creates new buttons with their own
        // listeners.
        btn.onClick.AddListener(onClick);

        var textGo = new GameObject("Text", typeof(RectTransform));
        textGo.transform.SetParent(go.transform, false);
        var textRt = textGo.GetComponent<RectTransform>();
        textRt.anchorMin = Vector2.zero;
        textRt.anchorMax = Vector2.one;
        textRt.offsetMin = Vector2.zero;
        textRt.offsetMax = Vector2.zero;
        var text = textGo.AddComponent<TextMeshProUGUI>();
        // Button labels take their font from the chat output too, matching the rest of the panel
        // text.
        text.font = Chat.instance != null ? Chat.instance.m_output.font : null;
        text.fontSharedMaterial = Chat.instance != null ? Chat.instance.m_output.fontSharedMaterial : null;
        text.text = label;
        text.fontSize = 16f;
        text.alignment = TextAlignmentOptions.Center;
        text.color = BodyText;

        return go;
    }

    // Show / refresh

    private void ShowInternal(string treasuryId, string displayName)
    {
        // Set first so that any replies still in flight for the previous treasury are dropped by
        // OnBalanceReply.
        _currentTreasuryId = treasuryId;

        _titleText.text = displayName ?? "Treasury";
        _balanceText.text = "Loading...";
        // Clears any earlier status; empty text takes the dim color whatever ok is.
        SetStatus(string.Empty, ok: true);
        _amountInput.text = string.Empty;
        _withdrawButtonGo.SetActive(false);

        var wasActive = _root.activeSelf;
        _root.SetActive(true);

        if (!wasActive)
        {
            // Capture cursor state only on first open so re-opens (no
            // intervening Hide) don't capture the cursor-visible state we
            // ourselves set on the previous open and restore to visible.
            _cursorWasVisible = Cursor.visible;
            _priorLockState = Cursor.lockState;

            // Stop the game camera from capturing the mouse while the panel is open.
            SetMouseCapture(false);
        }

        // Applied on every open, re-opens included, so the cursor is usable even if something else
        // changed it while the panel was up.
        Cursor.visible = true;
        Cursor.lockState = CursorLockMode.None;
    }

    private void ApplyBalanceReply(bool ok, string displayName, long balance, bool canWithdraw, string reason)
    {
        if (!ok)
        {
            // Access denied or unknown treasury -- show reason, hide balance + withdraw.
            _balanceText.text = string.Empty;
            SetStatus(string.IsNullOrEmpty(reason) ? "Access denied." : reason, ok: false);
            _withdrawButtonGo.SetActive(false);
            return;
        }

        // A successful reply with an empty name keeps the title set on open.
        if (!string.IsNullOrEmpty(displayName))
        {
            _titleText.text = displayName;
        }

        // The balance is shown as a plain integer with no digit grouping, so 12500 displays as
        // "12500 gold".
        _balanceText.text = $"{balance} gold";
        _withdrawButtonGo.SetActive(canWithdraw);
    }

    private void SetStatus(string text, bool ok)
    {
        _statusText.text = text ?? string.Empty;
        // Empty text always uses the dim color; any other text is green for ok and red for a
        // failure.
        _statusText.color = string.IsNullOrEmpty(text) ? DimText : (ok ? OkGreen : ErrorRed);
    }

    private void Hide()
    {
        // Returning early when already hidden keeps a second Hide from restoring the cursor and
        // camera capture twice.
        if (_root == null || !_root.activeSelf)
        {
            return;
        }

        _root.SetActive(false);

        // Restore mouse capture and the cursor state saved on open.
        SetMouseCapture(true);

        // These values come from the last closed-to-open change in ShowInternal.
        Cursor.visible = _cursorWasVisible;
        Cursor.lockState = _priorLockState;
    }

    private void Update()
    {
        // Update runs every frame on the persistent host; the checks below apply only while the
        // panel is open.
        if (_root == null || !_root.activeSelf)
        {
            return;
        }

        // If the chat instance is gone, close the panel so the cursor is
        // released cleanly.
        if (Chat.instance == null)
        {
            Hide();
            return;
        }

        // Esc closes the panel; if the amount field is focused, the first Esc
        // unfocuses it and a second Esc closes the panel.
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            // Focus is checked in the frame Escape goes down; if the field has no focus, that same
            // Escape closes the panel.
            if (_amountInput != null && _amountInput.isFocused)
            {
                _amountInput.DeactivateInputField();
            }
            else
            {
                Hide();
            }
        }
    }

    // Button handlers

    private void OnDepositClicked()
    {
        // Invalid input leaves a red status line and sends nothing.
        if (!TryReadAmount(out var amount))
        {
            return;
        }

        // The result comes back later through OnActionResult, which shows the reason and requests
        // a fresh balance on success.
        EconomyService.RequestTreasuryDeposit(_currentTreasuryId, amount);
    }

    private void OnWithdrawClicked()
    {
        if (!TryReadAmount(out var amount))
        {
            return;
        }

        // Withdraw uses the same check as deposit, and its result also comes back through
        // OnActionResult.
        EconomyService.RequestTreasuryWithdraw(_currentTreasuryId, amount);
    }

    private bool TryReadAmount(out long amount)
    {
        amount = 0L;
        // Rejects a missing field, empty text, text that does not parse, and anything at or below
        // zero: "0" and "-5" fail, while "250" gives 250. With the 9-character limit, any value
        // that parses fits in a long.
        if (_amountInput == null || string.IsNullOrEmpty(_amountInput.text) || !long.TryParse(_amountInput.text, out amount) || amount <= 0)
        {
            SetStatus("Enter a positive amount.", ok: false);
            return false;
        }

        return true;
    }

    // Mouse-capture flip: turns capture off on open (remembering the prior
    // value) and restores it on close.
    private void SetMouseCapture(bool value)
    {
        try
        {
            if (!_mouseCaptureResolved)
            {
                _mouseCaptureField = typeof(GameCamera).GetField("m_mouseCapture",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                _mouseCaptureResolved = true;
            }

            if (_mouseCaptureField == null)
            {
                return;
            }

            // GameCamera.instance is read on every call; if it is missing, nothing changes, and a
            // later restore is skipped because the flip flag stays false.
            var cam = GameCamera.instance;
            if (cam == null)
            {
                return;
            }

            // Turning capture off saves the prior value but flips it only when it was on, so a
            // camera that was not capturing is left alone and not rewritten on close.
            if (!value)
            {
                _priorMouseCapture = (bool)_mouseCaptureField.GetValue(cam);
                if (_priorMouseCapture)
                {
                    _mouseCaptureField.SetValue(cam, false);
                    _mouseCaptureFlipped = true;
                }
            }
            else if (_mouseCaptureFlipped)
            {
                // Restores the value saved on open and clears the flag, so each disable is matched
                // by exactly one restore.
                _mouseCaptureField.SetValue(cam, _priorMouseCapture);
                _mouseCaptureFlipped = false;
            }
        }
        catch (Exception ex)
        {
            EconomyPlugin.Log?.LogWarning($"[Economy] Treasury mouse-capture flip failed: {ex.Message}");
        }
    }
}
