// Stand-in for Unity's IMGUI: not Unity's code. Each control is recorded as a line of text, the
// "screen" of the last pass, and answers the one action that the host queued for the next pass:
// a click on a button or toggle by its label, text typed into a field by its control name, or a
// slider moved (the slider after a given label).
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public static class GUI
    {
        private static readonly List<string> Lines = new List<string>();
        private static Action _queued;
        private static string _clickLabel;
        private static string _textControl;
        private static string _text;
        private static string _sliderLabel;
        private static float _sliderValue;
        private static string _lastLabel;
        private static string _nextControlName;

        public delegate void WindowFunction(int id);

        public static GUISkin skin { get; set; } = new GUISkin();
        public static Color color { get; set; } = Color.white;
        public static int depth { get; set; }

        /// <summary>The lines that the last pass drew.</summary>
        public static IReadOnlyList<string> Screen { get; private set; } = new string[0];

        /// <summary>Whether the last pass had an action queued that no control took.</summary>
        public static bool ActionMissed { get; private set; }

        public static void QueueClick(string label)
        {
            _queued = () => _clickLabel = label;
        }

        public static void QueueText(string controlName, string text)
        {
            _queued = () =>
            {
                _textControl = controlName;
                _text = text;
            };
        }

        public static void QueueSlider(string label, float value)
        {
            _queued = () =>
            {
                _sliderLabel = label;
                _sliderValue = value;
            };
        }

        /// <summary>
        /// Returns clientRect unchanged and ignores style, whereas Unity's returns where the window
        /// ended up after this pass.
        /// </summary>
        public static Rect ModalWindow(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style)
        {
            Lines.Add("=== " + text + " ===");
            func(id);
            return clientRect;
        }

        public static void SetNextControlName(string name)
        {
            _nextControlName = name;
        }

        /// <summary>
        /// Empty in this stub: no control takes focus, unlike Unity, which gives keyboard focus to
        /// the control with this name.
        /// </summary>
        public static void FocusControl(string name)
        {
        }

        /// <summary>
        /// Empty in this stub: windows cannot be dragged, while Unity lets the user drag the window
        /// by the given area.
        /// </summary>
        public static void DragWindow(Rect position)
        {
        }

        public static void Box(Rect position, string text)
        {
            Lines.Add("[" + text + "]");
        }

        /// <summary>Starts a pass; hands it the queued action, if any, and says whether it had one.</summary>
        internal static bool BeginPass()
        {
            Lines.Clear();
            _clickLabel = _textControl = _sliderLabel = null;
            Action queued = _queued;
            _queued = null;
            if (queued != null)
            {
                queued();
            }

            return queued != null;
        }

        /// <summary>Ends a pass; a repaint pass keeps ActionMissed as the pass before it set it.</summary>
        internal static void EndPass(bool repaint)
        {
            if (!repaint)
            {
                ActionMissed = _clickLabel != null || _textControl != null || _sliderLabel != null;
            }

            Screen = Lines.ToArray();
        }

        internal static void Label(string text)
        {
            _lastLabel = text;
            Lines.Add(text);
        }

        internal static bool Clickable(string line, string label)
        {
            Lines.Add(line);
            if (_clickLabel != label)
            {
                return false;
            }

            _clickLabel = null;
            return true;
        }

        internal static string TextField(string text)
        {
            string control = _nextControlName ?? string.Empty;
            _nextControlName = null;
            if (_textControl != null && _textControl == control)
            {
                text = _text;
                _textControl = null;
            }

            Lines.Add(control + ": [" + text + "]");
            return text;
        }

        internal static float Slider(float value, float min, float max)
        {
            if (_sliderLabel != null && _sliderLabel == _lastLabel)
            {
                value = Mathf.Clamp(_sliderValue, min, max);
                _sliderLabel = null;
            }

            Lines.Add("slider " + value.ToString("0.000", CultureInfo.InvariantCulture));
            return value;
        }
    }

    public sealed class GUILayoutOption
    {
    }

    public static class GUILayout
    {
        /// <summary>
        /// The option carries no size, and the layout calls below do nothing, so no control is ever
        /// placed or sized as Unity's layout would.
        /// </summary>
        public static GUILayoutOption Width(float width) { return new GUILayoutOption(); }
        public static GUILayoutOption Height(float height) { return new GUILayoutOption(); }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void EndScrollView() { }
        public static void Space(float pixels) { }

        /// <summary>
        /// Always returns the position it was given, since nothing scrolls here; Unity returns the
        /// position after the user has scrolled.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, params GUILayoutOption[] options)
        {
            return scrollPosition;
        }

        public static void Label(string text, params GUILayoutOption[] options)
        {
            GUI.Label(text);
        }

        public static void Box(string text, params GUILayoutOption[] options)
        {
            GUI.Label("== " + text + " ==");
        }

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            return GUI.Clickable("<" + text + ">", text);
        }

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            return GUI.Clickable((value ? "[x] " : "[ ] ") + text, text) ? !value : value;
        }

        public static string TextField(string text, params GUILayoutOption[] options)
        {
            return GUI.TextField(text);
        }

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            return GUI.Slider(value, leftValue, rightValue);
        }
    }

    public static class GUILayoutUtility
    {
        /// <summary>
        /// Every rect starts at 0,0 in this stub; Unity's rect comes from its place in the current
        /// layout.
        /// </summary>
        public static Rect GetRect(float width, float height)
        {
            return new Rect(0f, 0f, width, height);
        }
    }

    public enum FontStyle
    {
        Normal,
        Bold
    }

    public sealed class RectOffset
    {
        public int left;
        public int right;
        public int top;
        public int bottom;

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }
    }

    public sealed class GUIStyleState
    {
        public Texture2D background;
        public Color textColor = Color.black;
    }

    public sealed class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyleState onNormal = new GUIStyleState();
        public GUIStyleState hover = new GUIStyleState();
        public GUIStyleState onHover = new GUIStyleState();
        public GUIStyleState active = new GUIStyleState();
        public GUIStyleState focused = new GUIStyleState();
        public RectOffset padding = new RectOffset(0, 0, 0, 0);
        public FontStyle fontStyle;
        public bool wordWrap;

        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            normal = Copy(other.normal);
            onNormal = Copy(other.onNormal);
            hover = Copy(other.hover);
            onHover = Copy(other.onHover);
            active = Copy(other.active);
            focused = Copy(other.focused);
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            fontStyle = other.fontStyle;
            wordWrap = other.wordWrap;
        }

        private static GUIStyleState Copy(GUIStyleState state)
        {
            return new GUIStyleState { background = state.background, textColor = state.textColor };
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle window = new GUIStyle();
        public GUIStyle label = new GUIStyle();
        public GUIStyle button = new GUIStyle();
        public GUIStyle toggle = new GUIStyle();
        public GUIStyle textField = new GUIStyle();
        public GUIStyle box = new GUIStyle();
    }
}
