// Stand-in for Unity's IMGUI (no Unity here), written from the game's calls: controls are recorded with text and screen rect, not drawn.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    /// <summary>The immediate-mode GUI that OnGUI draws its controls with, once a frame.</summary>
    public class GUI
    {
        /// <summary>What this frame has drawn so far.</summary>
        internal static readonly List<EngineLoop.DrawnControl> Frame = new List<EngineLoop.DrawnControl>();
        /// <summary>The text field (numbered from 1 in draw order) that gets TypeText this frame; 0 for none.</summary>
        internal static int TypeField;
        internal static string TypeText;
        /// <summary>The slider (numbered from 1 in draw order) that returns SlideValue this frame; 0 for none.</summary>
        internal static int SlideSlider;
        internal static float SlideValue;
        private static bool _clickPending;
        private static int _controls;
        private static int _fields;
        private static int _sliders;

        public static Color color { get; set; } = Color.white;

        public static bool enabled { get; set; } = true;

        public static GUISkin skin { get; set; } = new GUISkin();

        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        /// <summary>A new frame: a clean state, and a click to hand out if the left button went down.</summary>
        internal static void BeginFrame(bool click)
        {
            Frame.Clear();
            matrix = Matrix4x4.identity;
            color = Color.white;
            enabled = true;
            _clickPending = click;
            _controls = 0;
            _fields = 0;
            _sliders = 0;
        }

        public static void Label(Rect position, string text, GUIStyle style) => Record("label", position, text);

        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, new GUIContent(text), style);

        /// <summary>True on the frame a click lands on it (the first enabled button under the pointer).</summary>
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            _controls++;
            Record("button", position, content.text);
            if (!_clickPending || !enabled || !position.Contains(Event.current.mousePosition)) return false;
            _clickPending = false;
            return true;
        }

        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            text = Typed(text, maxLength);
            Record("field", position, text);
            return text;
        }

        /// <summary>A text field that shows only its mask characters.</summary>
        public static string PasswordField(Rect position, string password, char maskChar, int maxLength, GUIStyle style)
        {
            password = Typed(password, maxLength);
            Record("field", position, new string(maskChar, password.Length));
            return password;
        }

        /// <summary>Its value, or the one slid to this frame, kept within its limits.</summary>
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
        {
            _controls++;
            if (++_sliders == SlideSlider && enabled)
                value = Mathf.Clamp(SlideValue, Math.Min(leftValue, rightValue), Math.Max(leftValue, rightValue));
            Record("slider", position, value.ToString("0.###", CultureInfo.InvariantCulture));
            return value;
        }

        public static void DrawTexture(Rect position, Texture image) => Record("texture", position, image != null ? image.name : "");

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) => DrawTexture(position, image);

        /// <summary>Names the next control for focus look-ups, which nothing here makes.</summary>
        public static void SetNextControlName(string name)
        {
        }

        /// <summary>The field's text, or what was typed into it this frame (it then has the keyboard).</summary>
        private static string Typed(string text, int maxLength)
        {
            _controls++;
            if (++_fields != TypeField || !enabled) return text;
            GUIUtility.keyboardControl = _controls;
            return TypeText.Length > maxLength ? TypeText.Substring(0, maxLength) : TypeText;
        }

        /// <summary>Records a control with its rectangle taken through the matrix to the screen.</summary>
        private static void Record(string kind, Rect position, string text)
        {
            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            foreach (Vector2 corner in new[] { new Vector2(position.x, position.y), new Vector2(position.xMax, position.y), new Vector2(position.x, position.yMax), new Vector2(position.xMax, position.yMax) })
            {
                Vector3 p = matrix.MultiplyPoint3x4(corner);
                minX = Math.Min(minX, p.x);
                minY = Math.Min(minY, p.y);
                maxX = Math.Max(maxX, p.x);
                maxY = Math.Max(maxY, p.y);
            }
            Frame.Add(new EngineLoop.DrawnControl(kind, text ?? "", new Rect(minX, minY, maxX - minX, maxY - minY)));
        }
    }

    /// <summary>GUI helpers: keyboard focus and rotation.</summary>
    public static class GUIUtility
    {
        /// <summary>The control that has the keyboard (0: none); a typed field takes it.</summary>
        public static int keyboardControl { get; set; }

        /// <summary>Turns what is drawn next by that many degrees (clockwise on screen) around a screen point.</summary>
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            Vector3 pivot = new Vector3(pivotPoint.x, pivotPoint.y, 0f);
            GUI.matrix = Matrix4x4.TRS(pivot, Quaternion.Euler(0f, 0f, angle), Vector3.one)
                * Matrix4x4.TRS(-pivot, Quaternion.identity, Vector3.one) * GUI.matrix;
        }
    }

    public enum EventType { MouseDrag, Repaint }

    /// <summary>The GUI event being handled: here always the frame's one Repaint.</summary>
    public class Event
    {
        public static Event current { get; } = new Event();

        public EventType type => EventType.Repaint;

        public int button => 0;

        public Vector2 delta => Vector2.zero;

        /// <summary>The pointer in GUI space (through the inverse of GUI.matrix).</summary>
        public Vector2 mousePosition => GUI.matrix.inverse.MultiplyPoint3x4(Mouse.current.Position);

        /// <summary>Marks the event used; with one Repaint a frame there is nothing after it to skip.</summary>
        public void Use()
        {
        }
    }
}
