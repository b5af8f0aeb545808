// Stand-in for Unity's UI (UnityEngine.UI, UnityEngine.Events, UnityEngine.EventSystems) and
// TextMeshPro (TMPro): graphics are plain components with their settings, Button.onClick and the
// input field's events invoke their listeners, nothing is drawn. Only members the mod calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Events
{
    /// <summary>
    /// Events keep a plain list of runtime listeners and Invoke walks a copy of it, so listeners
    /// added or removed during a call only count from the next call; there are no serialized
    /// listeners. Pointer input reaches components only through RaycastAll and Execute, and a
    /// graphic builds a mesh only through Graphic.Rebuild.
    /// </summary>
    public abstract class UnityEventBase
    {
        internal abstract UnityEventBase CloneEvent();
    }
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> _listeners = new();
        public void AddListener(UnityAction call) => _listeners.Add(call);
        public void RemoveListener(UnityAction call) => _listeners.Remove(call);
        public void RemoveAllListeners() => _listeners.Clear();
        public void Invoke() { foreach (var l in _listeners.ToList()) l(); }
        internal override UnityEventBase CloneEvent() { var e = (UnityEvent)MemberwiseClone(); typeof(UnityEvent).GetField("_listeners", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(e, new List<UnityAction>(_listeners)); return e; }
    }
    public class UnityEvent<T0> : UnityEventBase
    {
        readonly List<UnityAction<T0>> _listeners = new();
        public void AddListener(UnityAction<T0> call) => _listeners.Add(call);
        public void RemoveListener(UnityAction<T0> call) => _listeners.Remove(call);
        public void RemoveAllListeners() => _listeners.Clear();
        public void Invoke(T0 arg) { foreach (var l in _listeners.ToList()) l(arg); }
        internal override UnityEventBase CloneEvent() { var e = (UnityEvent<T0>)MemberwiseClone(); typeof(UnityEvent<T0>).GetField("_listeners", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(e, new List<UnityAction<T0>>(_listeners)); return e; }
    }
}

namespace UnityEngine.EventSystems
{
    using System.Linq;
    public class UIBehaviour : MonoBehaviour { }
    public class BaseEventData { }
    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }
        public InputButton button { get; set; }
        public Vector2 position { get; set; }
    }
    public interface IEventSystemHandler { }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IDropHandler : IEventSystemHandler { void OnDrop(PointerEventData eventData); }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; private set; }
        public void SetSelectedGameObject(GameObject selected)
        {
            if (currentSelectedGameObject == selected) return;
            var old = currentSelectedGameObject?.GetComponent<UI.Selectable>();
            currentSelectedGameObject = selected;
            old?.OnDeselected();
            selected?.GetComponent<UI.Selectable>()?.OnSelected();
        }

        // Graphics under a screen point, topmost first: active, raycast targets, inside every
        // masking ancestor, ordered as drawn (later in the hierarchy is on top).
        public static List<GameObject> RaycastAll(Vector2 point)
        {
            var hits = new List<GameObject>();
            foreach (var root in GameObject.All.Where(g => g.transform.parent == null && g.activeInHierarchy && g.GetComponent<Canvas>() != null).ToList())
                foreach (var t in root.transform.SelfAndDescendants())
                {
                    var g = t.GetComponent<UI.Graphic>();
                    if (g == null || !g.enabled || !g.raycastTarget || !t.gameObject.activeInHierarchy || !(t is RectTransform rt) || !rt.ScreenRect.Contains(point)) continue;
                    bool clipped = false;
                    for (var p = t.parent; p != null && !clipped; p = p.parent)
                        if (p.GetComponent<UI.RectMask2D>() != null && !((RectTransform)p).ScreenRect.Contains(point)) clipped = true;
                    if (!clipped) hits.Add(t.gameObject);
                }
            hits.Reverse();
            return hits;
        }
        // Runs the first handler of type T on the object or its parents, as Unity's event bubbling does.
        public static GameObject Execute<T>(GameObject target, Action<T> call) where T : IEventSystemHandler
        {
            for (var t = target?.transform; t != null; t = t.parent)
            {
                var h = t.gameObject.GetComponents<T>().FirstOrDefault(x => !(x is Behaviour b) || b.isActiveAndEnabled);
                if (h != null) { call(h); return t.gameObject; }
            }
            return null;
        }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;
    using UnityEngine.EventSystems;

    public struct UIVertex
    {
        public Vector3 position;
        public Color32 color;
        public Vector4 uv0;
        public static UIVertex simpleVert => new() { color = new Color32(255, 255, 255, 255) };
    }
    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        /// <summary>
        /// Truncates each channel and does not clamp, so 0.999 becomes 254, where Unity's
        /// conversion, which clamps to 0..1 and rounds, gives 255.
        /// </summary>
        public static implicit operator Color32(Color c) => new((byte)(c.r * 255), (byte)(c.g * 255), (byte)(c.b * 255), (byte)(c.a * 255));
    }
    public struct Vector4 { public float x, y, z, w; }

    // Mesh builder for Graphic.OnPopulateMesh: keeps the vertices and triangles it is given.
    public class VertexHelper
    {
        readonly List<UIVertex> _verts = new();
        readonly List<int> _indices = new();
        public int currentVertCount => _verts.Count;
        public void Clear() { _verts.Clear(); _indices.Clear(); }
        public void AddVert(UIVertex v) => _verts.Add(v);
        public void AddVert(Vector3 position, Color32 color, Vector4 uv0) => _verts.Add(new UIVertex { position = position, color = color, uv0 = uv0 });
        public void AddTriangle(int a, int b, int c) { _indices.Add(a); _indices.Add(b); _indices.Add(c); }
    }

    [RequireComponent(typeof(RectTransform))]
    public class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public virtual bool raycastTarget { get; set; } = true;
        public virtual Material material { get; set; }
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>();
        /// <summary>
        /// Does nothing here, whereas Unity queues the graphic for a mesh rebuild before the next
        /// frame is drawn.
        /// </summary>
        public virtual void SetVerticesDirty() { }
        /// <summary>
        /// Leaves the mesh empty; Unity's Graphic fills the rect with one quad of two triangles in
        /// the graphic's color.
        /// </summary>
        protected virtual void OnPopulateMesh(VertexHelper vh) { vh.Clear(); }
        // Builds the mesh the way the canvas would before drawing.
        public VertexHelper Rebuild() { var vh = new VertexHelper(); OnPopulateMesh(vh); return vh; }
    }
    public class MaskableGraphic : Graphic
    {
    }

    /// <summary>
    /// Only stores sprite and fill settings and inherits the empty mesh, unlike Unity's Image,
    /// which builds sprite geometry from them.
    /// </summary>
    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public Sprite sprite { get; set; }
        public Sprite overrideSprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        public bool fillCenter { get; set; } = true;
        public FillMethod fillMethod { get; set; }
        public float fillAmount { get; set; } = 1f;
        public bool fillClockwise { get; set; } = true;
        public int fillOrigin { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }

    /// <summary>
    /// Holds its settings only and adds no vertices, unlike Unity's Outline, a mesh effect that
    /// copies the graphic's vertices at offsets of effectDistance.
    /// </summary>
    public class Outline : UIBehaviour
    {
        public Color effectColor { get; set; } = new(0, 0, 0, 0.5f);
        public Vector2 effectDistance { get; set; } = new(1, -1);
    }

    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
        public float colorMultiplier, fadeDuration;
        /// <summary>
        /// Every state is white here; Unity's default greys the highlighted, pressed, selected and
        /// disabled tints.
        /// </summary>
        public static ColorBlock defaultColorBlock => new() { normalColor = Color.white, highlightedColor = Color.white, pressedColor = Color.white, selectedColor = Color.white, disabledColor = Color.white, colorMultiplier = 1, fadeDuration = 0.1f };
    }
    public struct SpriteState { public Sprite highlightedSprite, pressedSprite, selectedSprite, disabledSprite; }

    public class Selectable : UIBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public Transition transition { get; set; } = Transition.ColorTint;
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public SpriteState spriteState { get; set; }
        public Image image { get => targetGraphic as Image; set => targetGraphic = value; }
        public virtual void Select() => EventSystem.current?.SetSelectedGameObject(gameObject);
        internal virtual void OnSelected() { }
        internal virtual void OnDeselected() { }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new();
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && isActiveAndEnabled && interactable) onClick.Invoke();
        }
    }

    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public class ScrollRectEvent : UnityEvent<Vector2> { }
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public bool inertia { get; set; } = true;
        public float scrollSensitivity { get; set; } = 1f;
        public ScrollRectEvent onValueChanged { get; set; } = new();
        // 1 = top, 0 = bottom, from the content's anchored position within the viewport.
        public float verticalNormalizedPosition
        {
            get { float range = Range; return range <= 0 ? 1f : 1f - Mathf.Clamp01(content.anchoredPosition.y / range); }
            // Moves the content and raises onValueChanged at once, with x fixed at 0 and the value
            // unclamped; Unity's ScrollRect reports changes from LateUpdate with both axes.
            set { float range = Range; var p = content.anchoredPosition; p.y = Mathf.Max(0, range) * (1f - Mathf.Clamp01(value)); content.anchoredPosition = p; onValueChanged.Invoke(new Vector2(0, value)); }
        }
        float Range => content == null ? 0 : content.rect.height - (viewport != null ? viewport.rect.height : ((RectTransform)transform).rect.height);
        public void StopMovement() { }
    }

    public class RectMask2D : UIBehaviour { }
}

namespace TMPro
{
    using UnityEngine;
    using UnityEngine.Events;
    using UnityEngine.EventSystems;
    using UnityEngine.UI;

    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, MidlineLeft, Midline, MidlineRight, BottomLeft, Bottom, BottomRight, CenterGeoAligned }
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, UpperCase = 16, SmallCaps = 32 }
    public class TMP_FontAsset : Object { }

    public class TMP_Text : MaskableGraphic
    {
        public virtual string text { get; set; } = "";
        public float fontSize { get; set; } = 18f;
        public TextAlignmentOptions alignment { get; set; }
        public FontStyles fontStyle { get; set; }
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public Vector4 margin { get; set; }
    }
    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }
        public class SelectionEvent : UnityEvent<string> { }
        string _text = "";
        public string text { get => _text; set { if (_text == (value ?? "")) return; SetTextWithoutNotify(value); onValueChanged.Invoke(_text); } }
        public void SetTextWithoutNotify(string value) { _text = value ?? ""; if (textComponent != null) textComponent.text = _text; }
        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public RectTransform textViewport { get; set; }
        public OnChangeEvent onValueChanged { get; set; } = new();
        public SubmitEvent onEndEdit { get; set; } = new();
        public SubmitEvent onSubmit { get; set; } = new();
        public SelectionEvent onSelect { get; set; } = new();
        public SelectionEvent onDeselect { get; set; } = new();
        public ContentType contentType { get; set; }
        public LineType lineType { get; set; }
        public int characterLimit { get; set; }
        public Color caretColor { get; set; }
        public bool customCaretColor { get; set; }
        public Color selectionColor { get; set; }
        public bool isFocused { get; private set; }
        /// <summary>
        /// Selects and focuses the field at once; TMP_InputField only marks it for activation on
        /// its next update.
        /// </summary>
        public void ActivateInputField() => Select();
        public void DeactivateInputField() { if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject) EventSystem.current.SetSelectedGameObject(null); else OnDeselected(); }
        internal override void OnSelected() { if (isFocused) return; isFocused = true; onSelect.Invoke(_text); }
        internal override void OnDeselected() { if (!isFocused) return; isFocused = false; onEndEdit.Invoke(_text); onDeselect.Invoke(_text); }
    }
}
