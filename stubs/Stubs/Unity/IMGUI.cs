// Stand-in for Unity's immediate-mode GUI (GUI, GUILayout, GUIStyle, GUIContent, GUISkin) and what it draws with
// (Texture2D, ImageConversion, Color32, Camera). Nothing is drawn: the labels and controls each frame's OnGUI passes
// lay out are recorded in order, the host prints the last frame's list (`!gui`), and host commands click a button or
// toggle or set a slider (`!guiclick`, `!guislide`), which that control returns the next time it is laid out.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public partial struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static implicit operator Color(Color32 c) { return new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f); }
    }

    public partial struct Rect
    {
        public Vector2 center => new Vector2(x + width / 2f, y + height / 2f);
    }

    public partial class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public HideFlags hideFlags { get; set; }
    }

    public partial class Texture2D : Texture
    {
        private static Texture2D s_white;
        private Color[] m_pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { Resize(width, height); }

        /// <summary>
        /// The texture is made once and then shared. Its pixels stay at the default Color, which is
        /// all zero, so this stub's white texture is transparent black, unlike Unity's opaque white
        /// one.
        /// </summary>
        public static Texture2D whiteTexture => s_white ?? (s_white = new Texture2D(4, 4, TextureFormat.RGBA32, false));

        internal void Resize(int w, int h) { width = w; height = h; m_pixels = new Color[w * h]; }
        public void SetPixels(Color[] colors) { Array.Copy(colors, m_pixels, Math.Min(colors.Length, m_pixels.Length)); }
        /// <summary>
        /// Does nothing here, where Unity uploads the set pixels to the GPU.
        /// </summary>
        public void Apply() { }
    }

    public static partial class ImageConversion
    {
        /// <summary>Takes a PNG's size from its header (its pixels are not decoded: nothing is drawn).</summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            // Data that is not PNG, such as a JPEG, gives false in this stub, though Unity's
            // LoadImage also reads JPEG.
            if (data == null || data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
            tex.Resize(data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19], data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23]);
            return true;
        }
    }

    public partial class Camera : Behaviour
    {
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.tag == "MainCamera");

        /// <summary>A 60-degree pinhole looking along the camera's forward (yaw only); z is the depth.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var d = Quaternion.Euler(0f, -transform.eulerAngles.y, 0f) * (position - transform.position);
            float f = Screen.height / 2f / (float)Math.Tan(Math.PI / 6);
            return new Vector3(Screen.width / 2f + d.x / d.z * f, Screen.height / 2f + d.y / d.z * f, d.z);
        }
    }

    public partial class GUIContent
    {
        public static GUIContent none => new GUIContent(string.Empty);
        public string text { get; set; }
        public GUIContent(string text) { this.text = text; }
    }

    public partial class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.white;
        internal GUIStyleState Copy() { return new GUIStyleState { background = background, textColor = textColor }; }
    }

    public partial class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState();
        public GUIStyleState onNormal = new GUIStyleState(), onHover = new GUIStyleState(), onActive = new GUIStyleState(), onFocused = new GUIStyleState();
        public FontStyle fontStyle { get; set; }
        public int fontSize { get; set; }
        public TextAnchor alignment { get; set; }
        public RectOffset padding { get; set; } = new RectOffset();
        public bool wordWrap { get; set; }

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy(); onFocused = other.onFocused.Copy();
            fontStyle = other.fontStyle; fontSize = other.fontSize; alignment = other.alignment; wordWrap = other.wordWrap;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
        }

        /// <summary>One line of text at about 0.6 of the font size per character.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            int size = fontSize > 0 ? fontSize : 13;
            return new Vector2((content.text ?? string.Empty).Length * size * 0.6f, size + 6f);
        }
    }

    public partial class GUISkin
    {
        public GUIStyle window = new GUIStyle(), button = new GUIStyle(), toggle = new GUIStyle(), label = new GUIStyle();
    }

    public sealed partial class GUILayoutOption { }

    public static partial class GUI
    {
        public delegate void WindowFunction(int id);

        /// <summary>One laid-out label or control as the host prints it.</summary>
        public sealed class Control
        {
            public string Kind, Text;
            public bool Enabled, On;
            public float Value, Min, Max;
        }

        private static int s_frame = -1;
        private static List<Control> s_controls = new List<Control>();
        private static List<Control> s_last = new List<Control>();
        private static int s_pendingFrame = -1, s_pendingIndex = -1;
        private static float s_pendingValue;

        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static GUISkin skin { get; } = new GUISkin();

        /// <summary>The labels and controls of the last whole frame, in layout order.</summary>
        public static IReadOnlyList<Control> LastFrame => s_frame == Time.frameCount ? s_last : s_controls;

        /// <summary>Clicks the control at this index of LastFrame (a slider takes the value) when this frame lays it out.</summary>
        public static void Act(int index, float value) { s_pendingFrame = Time.frameCount; s_pendingIndex = index; s_pendingValue = value; }

        /// <summary>Records a control; true when the host's pending click or value is for it.</summary>
        internal static bool Record(string kind, string text, bool on = false, float value = 0f, float min = 0f, float max = 0f)
        {
            if (s_frame != Time.frameCount)
            {
                s_last = s_controls; s_controls = new List<Control>(); s_frame = Time.frameCount;
                if (s_pendingFrame < s_frame) s_pendingFrame = -1;
            }
            s_controls.Add(new Control { Kind = kind, Text = text ?? string.Empty, Enabled = enabled, On = on, Value = value, Min = min, Max = max });
            if (s_pendingFrame < 0 || s_pendingIndex != s_controls.Count - 1) return false;
            s_pendingFrame = -1;
            return enabled;
        }

        internal static float PendingValue => s_pendingValue;

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style)
        {
            Record("window", text);
            func(id);
            return clientRect;
        }

        public static void DrawTexture(Rect position, Texture image) { }
        public static void Label(Rect position, string text, GUIStyle style) { Record("label", text); }
        /// <summary>
        /// Does nothing, so Window always returns the rect it was given and no window is ever
        /// moved, unlike Unity, where dragging moves the window.
        /// </summary>
        public static void DragWindow() { }
    }

    public static partial class GUILayout
    {
        public static GUILayoutOption Height(float height) { return new GUILayoutOption(); }
        public static GUILayoutOption ExpandWidth(bool expand) { return new GUILayoutOption(); }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        /// <summary>
        /// Returns the position it was given, so a scroll view never scrolls, where Unity returns
        /// the position the user scrolled to.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) { return scrollPosition; }
        public static void EndScrollView() { }
        public static void Space(float pixels) { }
        public static void Box(GUIContent content, params GUILayoutOption[] options) { }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { GUI.Record("label", text); }
        /// <summary>
        /// True only when a host click targets this control's index in the frame it is laid out,
        /// where Unity answers a mouse release over the button.
        /// </summary>
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) { return GUI.Record("button", text); }
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) { return GUI.Record("toggle", text, value) ? !value : value; }

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            return GUI.Record("slider", string.Empty, false, value, leftValue, rightValue) ? Mathf.Clamp(GUI.PendingValue, leftValue, rightValue) : value;
        }
    }

    public static partial class GUILayoutUtility
    {
        /// <summary>
        /// Places every rect at 0,0 with the requested size, where Unity takes the position and
        /// size from the current layout.
        /// </summary>
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) { return new Rect(0f, 0f, width, height); }
    }
}
