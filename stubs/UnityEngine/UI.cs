// Stand-in for the Unity engine's UI: RectTransform, Canvas, CanvasScaler, GraphicRaycaster, Screen,
// UnityEngine.UI (Graphic, Image, RawImage, Text, Button) and TextMeshPro's text types. Nothing is drawn;
// the layout is worked out for real, so a screen point can be tested against an element:
// - A RectTransform is placed by its anchors, pivot, anchoredPosition, sizeDelta and localScale inside
//   its parent's rect (Unity's rules; rotation is ignored). A root Canvas in ScreenSpaceOverlay (or
//   ScreenSpaceCamera) covers the screen (Screen.width x Screen.height, settable) divided by its scale
//   factor, which its CanvasScaler works out (ConstantPixelSize, or ScaleWithScreenSize with
//   MatchWidthOrHeight / Expand / Shrink, as Unity).
// - RectTransformUtility.RectangleContainsScreenPoint and RectTransform.GetWorldCorners answer in screen
//   pixels (for an overlay canvas Unity's world space is screen pixels) and take the active flags into
//   account only as Unity does (they don't).
// - new GameObject(name, typeof(RectTransform), ...) and AddComponent<RectTransform>() give the object a
//   RectTransform in place of its Transform, as in Unity.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public static class Screen
    {
        /// <summary>The screen's size in pixels (1920 x 1080 unless SetResolution changes it).</summary>
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        /// <summary>
        /// Fixed at 96 here, whatever the display; Unity reports the device's DPI, or 0 when it is
        /// unknown.
        /// </summary>
        public static float dpi => 96f;
        public static bool fullScreen { get; set; } = true;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
        /// <summary>
        /// This overload leaves fullScreenMode as it was, and the one below leaves fullScreen as it
        /// was. In Unity the two flags follow each other.
        /// </summary>
        public static void SetResolution(int w, int h, bool fullscreen)
        {
            width = w;
            height = h;
            fullScreen = fullscreen;
        }
        public static void SetResolution(int w, int h, FullScreenMode mode, int refreshRate = 0)
        {
            width = w;
            height = h;
            fullScreenMode = mode;
        }
    }

    public struct Resolution
    {
        public int width, height, refreshRate;
        public override string ToString() => $"{width} x {height} @ {refreshRate}Hz";
    }

    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
    }

    /// <summary>A transform for UI: a rectangle placed by anchors, pivot, position and size in its parent's.</summary>
    public class RectTransform : Transform
    {
        [SerializeField] private Vector2 m_AnchorMin = new(0.5f, 0.5f);
        [SerializeField] private Vector2 m_AnchorMax = new(0.5f, 0.5f);
        [SerializeField] private Vector2 m_AnchoredPosition;
        [SerializeField] private Vector2 m_SizeDelta = new(100, 100);
        [SerializeField] private Vector2 m_Pivot = new(0.5f, 0.5f);

        public enum Axis { Horizontal, Vertical }

        public Vector2 anchorMin { get => m_AnchorMin; set => m_AnchorMin = value; }
        public Vector2 anchorMax { get => m_AnchorMax; set => m_AnchorMax = value; }
        public Vector2 anchoredPosition { get => m_AnchoredPosition; set => m_AnchoredPosition = value; }
        public Vector2 sizeDelta { get => m_SizeDelta; set => m_SizeDelta = value; }
        public Vector2 pivot { get => m_Pivot; set => m_Pivot = value; }

        /// <summary>The lower-left corner relative to the lower-left anchor.</summary>
        public Vector2 offsetMin
        {
            get => m_AnchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot);
            set
            {
                var offset = value - offsetMin;
                m_SizeDelta -= offset;
                m_AnchoredPosition += Vector2.Scale(offset, Vector2.one - m_Pivot);
            }
        }

        /// <summary>The upper-right corner relative to the upper-right anchor.</summary>
        public Vector2 offsetMax
        {
            get => m_AnchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot);
            set
            {
                var offset = value - offsetMax;
                m_SizeDelta += offset;
                m_AnchoredPosition += Vector2.Scale(offset, m_Pivot);
            }
        }

        /// <summary>The rectangle in this transform's own space (its pivot at 0,0).</summary>
        public Rect rect
        {
            get
            {
                var size = Size(ParentRect());
                return new Rect(-Vector2.Scale(m_Pivot, size), size);
            }
        }

        private Vector2 Size(Rect parentRect) => Vector2.Scale(parentRect.size, m_AnchorMax - m_AnchorMin) + m_SizeDelta;

        private Rect ParentRect()
        {
            if (parent is RectTransform p)
            {
                return p.rect;
            }
            var c = GetComponent<Canvas>();
            if (c != null && c.renderMode != RenderMode.WorldSpace)
            {
                var s = c.scaleFactor;
                return new Rect(0, 0, Screen.width / s, Screen.height / s);
            }
            return new Rect(0, 0, 0, 0);
        }

        /// <summary>Where this rect's local space lies on the screen: its origin (the pivot) and scale.</summary>
        internal void ScreenFrame(out Vector2 origin, out Vector2 scale, out Rect local)
        {
            var canvas = GetComponent<Canvas>();
            if (canvas != null && canvas.renderMode != RenderMode.WorldSpace && !(parent is RectTransform))
            {
                var f = canvas.scaleFactor;
                var size = new Vector2(Screen.width / f, Screen.height / f);
                origin = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
                scale = new Vector2(f, f);
                local = new Rect(-size * 0.5f, size);
                return;
            }
            if (parent is RectTransform p)
            {
                p.ScreenFrame(out var po, out var ps, out var pr);
                var aMin = pr.min + Vector2.Scale(m_AnchorMin, pr.size);
                var aMax = pr.min + Vector2.Scale(m_AnchorMax, pr.size);
                var size = aMax - aMin + m_SizeDelta;
                var at = aMin + Vector2.Scale(aMax - aMin, m_Pivot) + m_AnchoredPosition;
                origin = po + Vector2.Scale(ps, at);
                scale = Vector2.Scale(ps, localScale);
                local = new Rect(-Vector2.Scale(m_Pivot, size), size);
                return;
            }
            // Not under a canvas: its position is its own, in world units.
            var own = m_SizeDelta;
            origin = (Vector2)position;
            scale = localScale;
            local = new Rect(-Vector2.Scale(m_Pivot, own), own);
        }

        /// <summary>The rectangle on the screen, in pixels.</summary>
        internal Rect ScreenRect()
        {
            ScreenFrame(out var o, out var s, out var r);
            var a = o + Vector2.Scale(s, r.min);
            var b = o + Vector2.Scale(s, r.max);
            return Rect.MinMaxRect(MathF.Min(a.x, b.x), MathF.Min(a.y, b.y), MathF.Max(a.x, b.x), MathF.Max(a.y, b.y));
        }

        /// <summary>The four corners (bottom left, top left, top right, bottom right); screen pixels under an overlay canvas.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            var r = ScreenRect();
            corners[0] = new Vector3(r.xMin, r.yMin);
            corners[1] = new Vector3(r.xMin, r.yMax);
            corners[2] = new Vector3(r.xMax, r.yMax);
            corners[3] = new Vector3(r.xMax, r.yMin);
        }

        internal void CopyLayout(RectTransform from)
        {
            m_AnchorMin = from.m_AnchorMin;
            m_AnchorMax = from.m_AnchorMax;
            m_AnchoredPosition = from.m_AnchoredPosition;
            m_SizeDelta = from.m_SizeDelta;
            m_Pivot = from.m_Pivot;
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>Whether the screen point lies in the element's rectangle (overlay canvases; the camera is ignored).</summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => RectangleContainsScreenPoint(rect, screenPoint, null);
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            if (rect == null)
            {
                return false;
            }
            var r = rect.ScreenRect();
            return screenPoint.x >= r.xMin && screenPoint.x <= r.xMax && screenPoint.y >= r.yMin && screenPoint.y <= r.yMax;
        }
        /// <summary>
        /// The offset is ignored here. Unity uses it as padding that enlarges or shrinks the
        /// rectangle being tested.
        /// </summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam, Vector4 offset) => RectangleContainsScreenPoint(rect, screenPoint, cam);

        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => cam == null ? (Vector2)worldPoint : (Vector2)cam.WorldToScreenPoint(worldPoint);
    }

    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    [RequireComponent(typeof(RectTransform))]
    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
        public bool overrideSorting;
        public string sortingLayerName = "Default";
        public int sortingLayerID;
        public float referencePixelsPerUnit = 100f;
        private float _scaleFactor = 1f;

        /// <summary>The UI scale: its CanvasScaler's, else the one set (1 by default).</summary>
        public float scaleFactor
        {
            get
            {
                var scaler = GetComponent<UI.CanvasScaler>();
                return scaler != null && scaler.enabled ? scaler.Factor() : _scaleFactor;
            }
            set => _scaleFactor = value;
        }
        public Rect pixelRect => new(0, 0, Screen.width, Screen.height);
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool interactable = true;
    }

    public sealed class CanvasRenderer : Component
    {
        private Color _color = Color.white;
        public bool cull;
        public void SetColor(Color c) => _color = c;
        public Color GetColor() => _color;
        public void Clear() { }
    }

    public class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
        public Material material;
        public int fontSize = 16;
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public abstract class UnityEventBase
    {
        public abstract int GetPersistentEventCount();
    }

    /// <summary>A list of listeners that Invoke calls in order.</summary>
    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> _calls = new();
        public void AddListener(UnityAction a) => _calls.Add(a);
        public void RemoveListener(UnityAction a) => _calls.Remove(a);
        public void RemoveAllListeners() => _calls.Clear();
        public void Invoke()
        {
            foreach (var c in _calls.ToArray()) c();
        }
        /// <summary>
        /// Always 0, since this stub cannot hold listeners set in the Inspector; Unity counts
        /// those.
        /// </summary>
        public override int GetPersistentEventCount() => 0;
        /// <summary>Stand-in: how many listeners are attached.</summary>
        public int ListenerCount => _calls.Count;
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        private readonly List<UnityAction<T0>> _calls = new();
        public void AddListener(UnityAction<T0> a) => _calls.Add(a);
        public void RemoveListener(UnityAction<T0> a) => _calls.Remove(a);
        public void RemoveAllListeners() => _calls.Clear();
        public void Invoke(T0 arg)
        {
            foreach (var c in _calls.ToArray()) c(arg);
        }
        public override int GetPersistentEventCount() => 0;
        public int ListenerCount => _calls.Count;
    }
}

namespace UnityEngine.EventSystems
{
    /// <summary>Base of the UI components (a MonoBehaviour, as in Unity).</summary>
    public abstract class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public abstract class BaseRaycaster : UIBehaviour { }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; private set; }
        /// <summary>
        /// Only stores the object. Unity's version also sends deselect and select events to the old
        /// and new selections.
        /// </summary>
        public void SetSelectedGameObject(GameObject go) => currentSelectedGameObject = go;
        /// <summary>Whether the pointer is over an active raycast-target graphic of an overlay canvas.</summary>
        public bool IsPointerOverGameObject() => UI.GraphicRaycaster.TopAt(Input.mousePosition) != null;
        /// <summary>
        /// The pointer id is ignored, and the mouse position stands for every pointer; Unity checks
        /// the state of that pointer.
        /// </summary>
        public bool IsPointerOverGameObject(int pointerId) => IsPointerOverGameObject();
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight = 0, Expand = 1, Shrink = 2 }

        public ScaleMode uiScaleMode;
        public float scaleFactor = 1f;
        public float referencePixelsPerUnit = 100f;
        public Vector2 referenceResolution = new(800, 600);
        public ScreenMatchMode screenMatchMode;
        public float matchWidthOrHeight;

        /// <summary>Unity's scale factor for the current Screen size.</summary>
        internal float Factor()
        {
            switch (uiScaleMode)
            {
                case ScaleMode.ScaleWithScreenSize:
                    if (referenceResolution.x <= 0 || referenceResolution.y <= 0)
                    {
                        return 1f;
                    }
                    var w = Screen.width / referenceResolution.x;
                    var h = Screen.height / referenceResolution.y;
                    return screenMatchMode switch
                    {
                        ScreenMatchMode.Expand => MathF.Min(w, h),
                        ScreenMatchMode.Shrink => MathF.Max(w, h),
                        _ => MathF.Pow(2f, Mathf.Lerp(MathF.Log2(w), MathF.Log2(h), matchWidthOrHeight)),
                    };
                case ScaleMode.ConstantPhysicalSize:
                    return Screen.dpi / 72f;
                default:
                    return scaleFactor;
            }
        }
    }

    /// <summary>Finds the graphics under a screen point on overlay canvases.</summary>
    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : BaseRaycaster
    {

        /// <summary>Stand-in: the raycast-target graphics of this canvas under the point, topmost first.</summary>
        public List<Graphic> RaycastAll(Vector2 screenPoint)
        {
            var found = gameObject.GetComponentsInChildren<Graphic>()
                .Where(g => g.raycastTarget && g.isActiveAndEnabled && RectTransformUtility.RectangleContainsScreenPoint(g.rectTransform, screenPoint)).ToList();
            found.Reverse();
            return found;
        }

        internal static Graphic TopAt(Vector2 p)
        {
            var canvases = Object.FindObjectsOfType<GraphicRaycaster>().Where(r => r.isActiveAndEnabled)
                .OrderByDescending(r => r.GetComponent<Canvas>()?.sortingOrder ?? 0);
            foreach (var r in canvases)
            {
                var hit = r.RaycastAll(p).FirstOrDefault();
                if (hit != null)
                {
                    return hit;
                }
            }
            return null;
        }
    }

    /// <summary>Base of the drawable UI elements: colour, material, raycast target.</summary>
    [RequireComponent(typeof(RectTransform), typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        [SerializeField] private Color m_Color = Color.white;
        [SerializeField] private bool m_RaycastTarget = true;
        [SerializeField] private Material m_Material;

        public virtual Color color { get => m_Color; set => m_Color = value; }
        public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }
        public virtual Material material { get => m_Material; set => m_Material = value; }
        public virtual Texture mainTexture => null;
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>();
        /// <summary>
        /// The sibling index is used here. Unity's depth is the graphic's draw order across the
        /// whole canvas, and -1 when it is not drawn.
        /// </summary>
        public int depth => transform.GetSiblingIndex();

        public virtual void SetNativeSize() { }
        public virtual void Rebuild(CanvasUpdate update) { }
        public virtual bool Raycast(Vector2 sp, Camera eventCamera) => raycastTarget && RectTransformUtility.RectangleContainsScreenPoint(rectTransform, sp, eventCamera);
    }

    public enum CanvasUpdate { Prelayout, Layout, PostLayout, PreRender, LatePreRender, MaxUpdateValue }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }

        [SerializeField] private Sprite m_Sprite;
        [SerializeField] private float m_FillAmount = 1f;
        public Sprite overrideSprite;
        public Type type;
        public FillMethod fillMethod = FillMethod.Radial360;
        public bool fillClockwise = true;
        public int fillOrigin;
        public bool preserveAspect;

        public Sprite sprite { get => m_Sprite; set => m_Sprite = value; }
        public float fillAmount { get => m_FillAmount; set => m_FillAmount = Mathf.Clamp01(value); }
        public Sprite activeSprite => overrideSprite != null ? overrideSprite : m_Sprite;
        public override Texture mainTexture => activeSprite?.texture;
        /// <summary>
        /// Unity also divides these sizes by the sprite's pixels per unit relative to the canvas
        /// reference. With both at their default of 100 the results agree.
        /// </summary>
        public float preferredWidth => activeSprite?.rect.width ?? 0f;
        public float preferredHeight => activeSprite?.rect.height ?? 0f;

        /// <summary>
        /// Unity scales the size by pixels per unit as well, and only acts for the Simple and
        /// Filled image types. This stub copies the raw sprite size for every type.
        /// </summary>
        public override void SetNativeSize()
        {
            if (activeSprite != null && rectTransform != null)
            {
                rectTransform.anchorMax = rectTransform.anchorMin;
                rectTransform.sizeDelta = activeSprite.rect.size;
            }
        }
    }

    internal static class VectorExtras
    {
        internal static float sqrMagnitude(this Vector4 v) => v.x * v.x + v.y * v.y + v.z * v.z + v.w * v.w;
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture;
        public override Texture mainTexture => texture;
    }

    public class Text : MaskableGraphic
    {
        public string text = "";
        public Font font;
        public int fontSize = 14;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        /// <summary>
        /// A rough estimate of half the font size per character on a single line. Unity measures
        /// the glyphs of the font.
        /// </summary>
        public float preferredWidth => (text ?? "").Length * fontSize * 0.5f;
        public float preferredHeight => fontSize * 1.2f;
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable = true;
        public Graphic targetGraphic;
        public Image image { get => targetGraphic as Image; set => targetGraphic = value; }
        public virtual void Select() => EventSystems.EventSystem.current?.SetSelectedGameObject(gameObject);
        /// <summary>
        /// CanvasGroups on the parents are not consulted here. Unity's result also turns false when
        /// any of them has interactable off.
        /// </summary>
        public bool IsInteractable() => interactable && isActiveAndEnabled;
    }

    public class Button : Selectable
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new();
        /// <summary>Stand-in: a click, as the pointer would make it.</summary>
        public void Press()
        {
            if (IsInteractable())
            {
                onClick.Invoke();
            }
        }
    }

    public class Toggle : Selectable
    {
        [Serializable] public class ToggleEvent : UnityEvent<bool> { }
        public ToggleEvent onValueChanged = new();
    }

    public class Slider : Selectable
    {
        [Serializable] public class SliderEvent : UnityEvent<float> { }
        private float _value;
        /// <summary>
        /// These are plain fields, so changing them does not re-clamp value. Unity's setters
        /// re-clamp it and can fire onValueChanged.
        /// </summary>
        public float minValue, maxValue = 1f;
        public bool wholeNumbers;
        public SliderEvent onValueChanged = new();
        public float value
        {
            get => _value;
            set
            {
                var v = Mathf.Clamp(wholeNumbers ? Mathf.Round(value) : value, minValue, maxValue);
                if (v != _value) { _value = v; onValueChanged.Invoke(v); }
            }
        }
    }

    public class LayoutElement : UIBehaviour
    {
    }

    public class Mask : UIBehaviour { public bool showMaskGraphic = true; }
    public class RectMask2D : UIBehaviour { }
    public class Outline : UIBehaviour { public Color effectColor = new(0, 0, 0, 0.5f); public Vector2 effectDistance = new(1, -1); public bool useGraphicAlpha = true; }
    public class Shadow : UIBehaviour { public Color effectColor = new(0, 0, 0, 0.5f); public Vector2 effectDistance = new(1, -1); public bool useGraphicAlpha = true; }
}

namespace TMPro
{
    using UnityEngine;
    using UnityEngine.UI;

    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64, Superscript = 128, Subscript = 256, Highlight = 512 }
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264, TopFlush = 272, TopGeoAligned = 288,
        Left = 513, Center = 514, Right = 516, Justified = 520, Flush = 528, CenterGeoAligned = 544,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, BottomJustified = 1032, BottomFlush = 1040, BottomGeoAligned = 1056,
        BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052, BaselineJustified = 2056, BaselineFlush = 2064, BaselineGeoAligned = 2080,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100, MidlineJustified = 4104, MidlineFlush = 4112, MidlineGeoAligned = 4128,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196, CaplineJustified = 8200, CaplineFlush = 8208, CaplineGeoAligned = 8224,
        Converted = 65535,
    }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }

    /// <summary>A TextMeshPro font: a name and its material.</summary>
    public class TMP_FontAsset : ScriptableObject
    {
        public Material material;
    }

    public struct FaceInfo
    {
    }

    /// <summary>TextMeshPro's text: the string and how it is set (nothing is laid out).</summary>
    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField] private string m_text = "";
        [SerializeField] private TMP_FontAsset m_fontAsset;
        [SerializeField] private Material m_sharedMaterial;
        public float fontSize = 36f;
        public FontStyles fontStyle;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public bool richText = true;
        public Vector4 margin;
        public Color32 outlineColor = new(0, 0, 0, 255);
        public float outlineWidth;

        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public TMP_FontAsset font { get => m_fontAsset; set { m_fontAsset = value; if (value != null && value.material != null) m_sharedMaterial = value.material; } }
        public Material fontSharedMaterial { get => m_sharedMaterial; set => m_sharedMaterial = value; }
        public override Material material { get => m_sharedMaterial; set => m_sharedMaterial = value; }
        public float alpha { get => color.a; set { var c = color; c.a = value; color = c; } }

        /// <summary>A rough size: half the font size per visible character, one line high per line.</summary>
        public float preferredWidth => GetParsedText().Split('\n').Max(l => l.Length) * fontSize * 0.5f;
        public float preferredHeight => GetParsedText().Split('\n').Length * fontSize * 1.2f;
        public Vector2 GetPreferredValues() => new(preferredWidth, preferredHeight);
        public Vector2 GetPreferredValues(string t) => new((t ?? "").Length * fontSize * 0.5f, fontSize * 1.2f);

        public void SetText(string t) => text = t;
        /// <summary>
        /// Only a literal "{0}" is replaced, with the number at full invariant precision.
        /// TextMeshPro also reads a digit count such as "{0:2}", which this stub leaves in the
        /// text.
        /// </summary>
        public void SetText(string format, float a) => text = format.Replace("{0}", a.ToString(System.Globalization.CultureInfo.InvariantCulture));
        public void SetText(System.Text.StringBuilder sb) => text = sb?.ToString();
        /// <summary>The text without its rich-text tags.</summary>
        public string GetParsedText() => richText ? Regex.Replace(m_text ?? "", "<[^<>]*>", "") : m_text ?? "";
    }

    public class TextMeshProUGUI : TMP_Text { }

    /// <summary>The 3D (world space) TextMeshPro.</summary>
    public class TextMeshPro : TMP_Text
    {
        public int sortingOrder;
    }

    public class TMP_InputField : Selectable
    {
        [Serializable] public class SubmitEvent : UnityEngine.Events.UnityEvent<string> { }
        [Serializable] public class OnChangeEvent : UnityEngine.Events.UnityEvent<string> { }
        private string _text = "";
        public Graphic placeholder;
        public SubmitEvent onEndEdit = new();
        public SubmitEvent onSubmit = new();
        public OnChangeEvent onValueChanged = new();
        public string text { get => _text; set { var v = value ?? ""; if (v != _text) { _text = v; onValueChanged.Invoke(v); } } }
        public bool isFocused { get; private set; }
        public override void Select() { base.Select(); isFocused = true; }
        /// <summary>Stand-in: the user types the text and presses Enter.</summary>
        public void Submit(string typed)
        {
            text = typed;
            onSubmit.Invoke(_text);
            onEndEdit.Invoke(_text);
        }
    }
}
