// Stand-in for Unity's UI (UnityEngine.UI, UnityEngine.UIModule, EventSystems, Events): rect
// layout data, widgets with their data, and the events (Button.onClick, InputField.onValueChanged,
// pointer handlers) that the host fires for a click or typed text.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    public sealed class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left; this.right = right; this.top = top; this.bottom = bottom;
        }
    }

    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        [SerializeField] private Vector2 _anchorMin = new Vector2(0.5f, 0.5f);
        [SerializeField] private Vector2 _anchorMax = new Vector2(0.5f, 0.5f);
        [SerializeField] private Vector2 _pivot = new Vector2(0.5f, 0.5f);
        [SerializeField] private Vector2 _anchoredPosition;
        [SerializeField] private Vector2 _sizeDelta = new Vector2(100f, 100f);

        public Vector2 anchorMin { get => _anchorMin; set => _anchorMin = value; }
        public Vector2 anchorMax { get => _anchorMax; set => _anchorMax = value; }
        public Vector2 pivot { get => _pivot; set => _pivot = value; }
        public Vector2 anchoredPosition { get => _anchoredPosition; set => _anchoredPosition = value; }
        public Vector2 sizeDelta { get => _sizeDelta; set => _sizeDelta = value; }

        public Vector2 offsetMin
        {
            get => _anchoredPosition - Scale(_sizeDelta, _pivot);
            set
            {
                Vector2 d = value - offsetMin;
                _sizeDelta -= d;
                _anchoredPosition += Scale(d, Vector2.one - _pivot);
            }
        }
        public Vector2 offsetMax
        {
            get => _anchoredPosition + Scale(_sizeDelta, Vector2.one - _pivot);
            set
            {
                Vector2 d = value - offsetMax;
                _sizeDelta += d;
                _anchoredPosition += Scale(d, _pivot);
            }
        }

        private static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
        private Vector2 ParentSize => parent is RectTransform p ? p.rect.size : new Vector2(Screen.width, Screen.height);

        public Rect rect
        {
            get
            {
                Vector2 size = Scale(ParentSize, _anchorMax - _anchorMin) + _sizeDelta;
                return new Rect(-_pivot.x * size.x, -_pivot.y * size.y, size.x, size.y);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            Vector2 parentSize = ParentSize;
            float span = i == 0 ? parentSize.x * (_anchorMax.x - _anchorMin.x) : parentSize.y * (_anchorMax.y - _anchorMin.y);
            if (i == 0) _sizeDelta.x = size - span;
            else _sizeDelta.y = size - span;
        }

        /// <summary>The rect in screen pixels: a root rect covers the screen.</summary>
        internal Rect ScreenRect()
        {
            if (!(parent is RectTransform p)) return new Rect(0f, 0f, Screen.width, Screen.height);
            Rect pr = p.ScreenRect();
            Rect r = rect;
            Vector2 anchor = new Vector2(Mathf.Lerp(_anchorMin.x, _anchorMax.x, _pivot.x), Mathf.Lerp(_anchorMin.y, _anchorMax.y, _pivot.y));
            Vector2 pivotAt = new Vector2(pr.x + pr.width * anchor.x, pr.y + pr.height * anchor.y) + _anchoredPosition;
            return new Rect(pivotAt.x + r.x, pivotAt.y + r.y, r.width, r.height);
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// The cam argument is ignored, and an inactive object always gives false, unlike Unity,
        /// which tests only geometry through the given camera whatever the object's active state.
        /// Scale and rotation are ignored because ScreenRect uses anchors, pivot and size alone.
        /// For example, a child 100x100 with centred anchors and pivot under a root on an 800x600
        /// screen covers x 350 to 450 and y 250 to 350.
        /// </summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam) =>
            rect && rect.gameObject.activeInHierarchy && rect.ScreenRect().Contains(screenPoint);
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    [Serializable]
    public class UnityEvent
    {
        [NonSerialized] private List<UnityAction> _listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => _listeners.Add(call);
        public void RemoveListener(UnityAction call) => _listeners.Remove(call);
        public void RemoveAllListeners() => _listeners.Clear();
        public void Invoke()
        {
            foreach (UnityAction a in _listeners.ToArray()) a();
        }
    }

    [Serializable]
    public class UnityEvent<T0>
    {
        [NonSerialized] private List<UnityAction<T0>> _listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => _listeners.Add(call);
        public void RemoveListener(UnityAction<T0> call) => _listeners.Remove(call);
        public void RemoveAllListeners() => _listeners.Clear();
        public void Invoke(T0 arg)
        {
            foreach (UnityAction<T0> a in _listeners.ToArray()) a(arg);
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class BaseEventData { }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }
        public InputButton button { get; set; }
        public Vector2 position { get; set; }
    }

    public interface IEventSystemHandler { }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }

    public class UIBehaviour : MonoBehaviour { }
}

namespace UnityEngine.UI
{
    using UnityEngine.EventSystems;

    public class Graphic : UIBehaviour
    {
        [SerializeField] private Color _color = Color.white;
        [SerializeField] private bool _raycastTarget = true;
        public virtual Color color { get => _color; set => _color = value; }
        public bool raycastTarget { get => _raycastTarget; set => _raycastTarget = value; }
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        [SerializeField] private Sprite _sprite;
        [SerializeField] private bool _preserveAspect;
        [SerializeField] private Type _type;
        public Sprite sprite { get => _sprite; set => _sprite = value; }
        public bool preserveAspect { get => _preserveAspect; set => _preserveAspect = value; }
        public Type type { get => _type; set => _type = value; }
    }

    public class Text : MaskableGraphic
    {
        [SerializeField] private string _text = "";
        [SerializeField] private Font _font;
        [SerializeField] private int _fontSize = 14;
        [SerializeField] private TextAnchor _alignment;
        [SerializeField] private HorizontalWrapMode _horizontalOverflow;
        [SerializeField] private VerticalWrapMode _verticalOverflow;
        [SerializeField] private bool _bestFit;
        [SerializeField] private int _minSize = 10;
        [SerializeField] private int _maxSize = 40;
        public virtual string text { get => _text; set => _text = value ?? ""; }
        public Font font { get => _font; set => _font = value; }
        public int fontSize { get => _fontSize; set => _fontSize = value; }
        public TextAnchor alignment { get => _alignment; set => _alignment = value; }
        public HorizontalWrapMode horizontalOverflow { get => _horizontalOverflow; set => _horizontalOverflow = value; }
        public VerticalWrapMode verticalOverflow { get => _verticalOverflow; set => _verticalOverflow = value; }
        public bool resizeTextForBestFit { get => _bestFit; set => _bestFit = value; }
        public int resizeTextMinSize { get => _minSize; set => _minSize = value; }
        public int resizeTextMaxSize { get => _maxSize; set => _maxSize = value; }
    }

    public class Outline : MonoBehaviour
    {
        public Color effectColor = Color.black;
        public Vector2 effectDistance = new Vector2(1f, -1f);
    }

    public class Selectable : UIBehaviour
    {
        [SerializeField] private Graphic _targetGraphic;
        [SerializeField] private bool _interactable = true;
        public Graphic targetGraphic { get => _targetGraphic; set => _targetGraphic = value; }
        public bool interactable { get => _interactable; set => _interactable = value; }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent { }
        [SerializeField] private ButtonClickedEvent _onClick = new ButtonClickedEvent();
        public ButtonClickedEvent onClick { get => _onClick; set => _onClick = value; }

        /// <summary>A left click on an interactable, active button fires onClick.</summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && interactable && isActiveAndEnabled)
                _onClick.Invoke();
        }
    }

    public class InputField : Selectable
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        [Serializable]
        public class OnChangeEvent : UnityEvent<string> { }
        [Serializable]
        public class SubmitEvent : UnityEvent<string> { }

        [SerializeField] private string _text = "";
        [SerializeField] private int _characterLimit;
        [SerializeField] private ContentType _contentType;
        [SerializeField] private Text _textComponent;
        [SerializeField] private Graphic _placeholder;
        [SerializeField] private OnChangeEvent _onValueChanged = new OnChangeEvent();
        [SerializeField] private SubmitEvent _onEndEdit = new SubmitEvent();
        private bool _focused;

        public OnChangeEvent onValueChanged { get => _onValueChanged; set => _onValueChanged = value; }
        public SubmitEvent onEndEdit { get => _onEndEdit; set => _onEndEdit = value; }
        public int characterLimit { get => _characterLimit; set => _characterLimit = value; }
        public ContentType contentType { get => _contentType; set => _contentType = value; }
        public Text textComponent { get => _textComponent; set => _textComponent = value; }
        public Graphic placeholder { get => _placeholder; set => _placeholder = value; }
        public bool isFocused => _focused && isActiveAndEnabled;

        /// <summary>Setting the text applies the content type and the limit, and fires onValueChanged on a change.</summary>
        public string text
        {
            get => _text;
            set
            {
                string v = value ?? "";
                // Only IntegerNumber filters characters here: DecimalNumber, Alphanumeric, Pin,
                // EmailAddress and the other content types keep every character, unlike Unity,
                // which validates those as well.
                if (_contentType == ContentType.IntegerNumber)
                {
                    var digits = new System.Text.StringBuilder();
                    for (int i = 0; i < v.Length; i++)
                        if (char.IsDigit(v[i]) || (i == 0 && v[i] == '-')) digits.Append(v[i]);
                    v = digits.ToString();
                }
                if (_characterLimit > 0 && v.Length > _characterLimit) v = v.Substring(0, _characterLimit);
                if (v == _text) return;
                _text = v;
                if (_textComponent) _textComponent.text = v;
                _onValueChanged.Invoke(v);
            }
        }

        public void ActivateInputField() => _focused = true;
        private void OnDisable() => DeactivateInputField();
        public void DeactivateInputField()
        {
            if (!_focused) return;
            _focused = false;
            _onEndEdit.Invoke(_text);
        }
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        [SerializeField] private RectTransform _handleRect;
        [SerializeField] private Direction _direction;
        public RectTransform handleRect { get => _handleRect; set => _handleRect = value; }
        public Direction direction { get => _direction; set => _direction = value; }
    }

    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
        [SerializeField] private RectTransform _viewport;
        [SerializeField] private RectTransform _content;
        [SerializeField] private bool _horizontal = true;
        [SerializeField] private bool _vertical = true;
        [SerializeField] private MovementType _movementType = MovementType.Elastic;
        [SerializeField] private float _scrollSensitivity = 1f;
        [SerializeField] private Scrollbar _verticalScrollbar;
        [SerializeField] private ScrollbarVisibility _verticalScrollbarVisibility;
        public RectTransform viewport { get => _viewport; set => _viewport = value; }
        public RectTransform content { get => _content; set => _content = value; }
        public bool horizontal { get => _horizontal; set => _horizontal = value; }
        public bool vertical { get => _vertical; set => _vertical = value; }
        public MovementType movementType { get => _movementType; set => _movementType = value; }
        public float scrollSensitivity { get => _scrollSensitivity; set => _scrollSensitivity = value; }
        public Scrollbar verticalScrollbar { get => _verticalScrollbar; set => _verticalScrollbar = value; }
        public ScrollbarVisibility verticalScrollbarVisibility { get => _verticalScrollbarVisibility; set => _verticalScrollbarVisibility = value; }
    }

    public class RectMask2D : UIBehaviour { }

    /// <summary>
    /// Padding and childAlignment are only stored: no child is ever moved or resized, unlike Unity,
    /// where layout groups arrange their children during a layout rebuild.
    /// </summary>
    public abstract class LayoutGroup : UIBehaviour
    {
        [SerializeField] private RectOffset _padding = new RectOffset();
        [SerializeField] private TextAnchor _childAlignment;
        public RectOffset padding { get => _padding; set => _padding = value; }
        public TextAnchor childAlignment { get => _childAlignment; set => _childAlignment = value; }
    }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Corner { UpperLeft, UpperRight, LowerLeft, LowerRight }
        public enum Axis { Horizontal, Vertical }
        public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }
        [SerializeField] private Vector2 _cellSize = new Vector2(100f, 100f);
        [SerializeField] private Vector2 _spacing;
        [SerializeField] private Corner _startCorner;
        [SerializeField] private Axis _startAxis;
        [SerializeField] private Constraint _constraint;
        [SerializeField] private int _constraintCount = 2;
        public Vector2 cellSize { get => _cellSize; set => _cellSize = value; }
        public Vector2 spacing { get => _spacing; set => _spacing = value; }
        public Corner startCorner { get => _startCorner; set => _startCorner = value; }
        public Axis startAxis { get => _startAxis; set => _startAxis = value; }
        public Constraint constraint { get => _constraint; set => _constraint = value; }
        public int constraintCount { get => _constraintCount; set => _constraintCount = Math.Max(1, value); }
    }

    /// <summary>
    /// The fit modes are only stored, and the RectTransform size never changes to match its
    /// content, unlike Unity, which resizes it during layout.
    /// </summary>
    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        [SerializeField] private FitMode _verticalFit;
        [SerializeField] private FitMode _horizontalFit;
        public FitMode verticalFit { get => _verticalFit; set => _verticalFit = value; }
        public FitMode horizontalFit { get => _horizontalFit; set => _horizontalFit = value; }
    }
}
