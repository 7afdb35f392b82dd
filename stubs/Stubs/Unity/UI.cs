// Stand-in for Unity's UI system (uGUI): RectTransform, Canvas, the UnityEngine.UI components panels are built
// from (Graphic, Image, Button, ScrollRect, layout groups), UnityEvent and the EventSystem. Nothing is laid out or
// drawn; the host's UI commands print what an open canvas holds and click its buttons (stubs/Host/HostCommands.UI.cs).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public partial class UnityEvent
    {
        private readonly List<UnityAction> m_calls = new List<UnityAction>();
        public void AddListener(UnityAction call) { m_calls.Add(call); }
        public void Invoke() { foreach (var c in m_calls.ToList()) c(); }
    }

    public partial class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> m_calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) { m_calls.Add(call); }
        public void Invoke(T0 arg0) { foreach (var c in m_calls.ToList()) c(arg0); }
    }
}

namespace UnityEngine.EventSystems
{
    public partial class UIBehaviour : MonoBehaviour { }

    public partial class EventSystem : UIBehaviour
    {
        private static EventSystem s_current;
        public static EventSystem current { get => s_current; set => s_current = value; }

        private void Awake() { if (s_current == null) s_current = this; }
        private void OnDestroy() { if (s_current == this) s_current = null; }

        /// <summary>
        /// Does nothing, where Unity makes the object the current selection.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected) { }
    }

    public partial class BaseInputModule : UIBehaviour { }
    public partial class StandaloneInputModule : BaseInputModule { }
}

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public partial class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        /// <summary>
        /// Built from sizeDelta alone at 0,0. Unity's rect also follows the anchors and is offset
        /// by the pivot.
        /// </summary>
        public Rect rect => new Rect(0f, 0f, sizeDelta.x, sizeDelta.y);
    }

    public sealed partial class GameObject
    {
        /// <summary>A RectTransform added to an object takes the place of its plain Transform, as in Unity.</summary>
        internal Component ReplaceTransform(Type type)
        {
            var old = (Transform)components[0];
            if (type.IsInstanceOfType(old)) return old;
            var t = (Transform)Activator.CreateInstance(type, true);
            t.attach(this);
            t.position = old.position;
            t.rotation = old.rotation;
            var parent = old.parent;
            old.SetParent(null);
            t.SetParent(parent);
            foreach (var child in old.children.ToList()) child.SetParent(t);
            components[0] = t;
            return t;
        }
    }

    public partial class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public bool pixelPerfect { get; set; }
        /// <summary>
        /// Does nothing, because nothing is laid out in this stub.
        /// </summary>
        public static void ForceUpdateCanvases() { }
    }

    public partial class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;
    using UnityEngine.EventSystems;

    public partial class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
        /// <summary>The nearest Canvas at or above this object.</summary>
        public Canvas canvas => GetComponentInParent<Canvas>();
    }

    public partial class MaskableGraphic : Graphic { }

    public partial class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
    }

    public partial class GraphicRaycaster : UIBehaviour { }
    public partial class RectMask2D : UIBehaviour { }

    public partial class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
    }

    public partial class Button : Selectable
    {
        public partial class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();
    }

    public partial class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; }
        public float scrollSensitivity { get; set; } = 1f;
        /// <summary>
        /// Only stored here; setting it does not move the content as it does in Unity.
        /// </summary>
        public float verticalNormalizedPosition { get; set; }
    }

    public partial class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    public partial class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();
    }

    public partial class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childControlWidth { get; set; }
        public bool childControlHeight { get; set; }
        public bool childForceExpandWidth { get; set; }
        public bool childForceExpandHeight { get; set; }
    }

    public partial class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public partial class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public partial class LayoutElement : UIBehaviour
    {
        public float minWidth { get; set; }
        public float minHeight { get; set; }
        public float flexibleWidth { get; set; }
    }
}
