// Stand-in for UnityEngine's per-frame state: Time, Input (legacy keys and mouse buttons), Screen
// and the immediate-mode GUI, all set by whoever drives the frames. Time.Advance, Input.Press and
// Input.Release are the stand-in's own calls for that host. GUI draws nothing: it records each
// call of the frame in GUI.Drawn so that it can be printed. Also UnityEvent, and the Input
// System's Keyboard and Mouse, which report no device here, so the legacy Input path is the one
// used.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        KeypadEnter = 271, F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
        Mouse0 = 323, Mouse1 = 324
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public static class Time
    {
        public static int frameCount;
        public static float deltaTime, unscaledTime;

        /// <summary>For the host: starts the next frame, dt seconds on, and clears this frame's presses.</summary>
        public static void Advance(float dt)
        {
            frameCount++;
            deltaTime = dt;
            unscaledTime += dt;
            Input.NewFrame();
        }
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>(), Down = new HashSet<KeyCode>();

        internal static void NewFrame() => Down.Clear();
        /// <summary>For the host: the key (or KeyCode.Mouse0/Mouse1) goes down this frame and stays held.</summary>
        public static void Press(KeyCode key) { if (Held.Add(key)) Down.Add(key); }
        public static void Release(KeyCode key) { Held.Remove(key); Down.Remove(key); }

        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetMouseButtonDown(int button) => Down.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButton(int button) => Held.Contains(KeyCode.Mouse0 + button);
    }

    public static class Screen
    {
        public static int width = 1920, height = 1080;
    }

    public sealed class GUIStyleState
    {
        public Color textColor = Color.white;
    }

    public sealed class GUIStyle
    {
        public int fontSize;
        public TextAnchor alignment;
        public FontStyle fontStyle;
        public GUIStyleState normal = new GUIStyleState();
    }

    public static class GUI
    {
        /// <summary>One recorded draw call: a filled texture or a label.</summary>
        public sealed class Call
        {
            public string Kind, Text;
            public Rect Rect;
            public Color Color;
            public override string ToString() => Kind == "label" ? $"label \"{Text}\" at {Rect}" : $"fill {Color} at {Rect}";
        }

        /// <summary>What was drawn since the host last cleared it.</summary>
        public static readonly List<Call> Drawn = new List<Call>();
        public static Color color = Color.white;

        public static void DrawTexture(Rect position, Texture image) => Drawn.Add(new Call { Kind = "fill", Rect = position, Color = color });
        public static void Label(Rect position, string text, GUIStyle style) =>
            Drawn.Add(new Call { Kind = "label", Rect = position, Text = text, Color = style?.normal.textColor ?? color });
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> _listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => _listeners.Add(call);
        public void RemoveListener(UnityAction call) => _listeners.Remove(call);
        public void Invoke() { foreach (var l in _listeners.ToArray()) l(); }
    }
}

namespace UnityEngine.InputSystem
{
    public enum Key { None, Space, Enter, A, E, R, Z, LeftAlt, Digit0, Digit1, NumpadEnter }

    /// <summary>No keyboard is attached in the stand-in, so current is null.</summary>
    public sealed class Keyboard
    {
        public static Keyboard current => null;
        public Controls.KeyControl this[Key key] => new Controls.KeyControl();
    }

    /// <summary>No mouse is attached in the stand-in, so current is null.</summary>
    public sealed class Mouse
    {
        public static Mouse current => null;
        public Controls.ButtonControl leftButton { get; } = new Controls.ButtonControl();
        public Controls.ButtonControl rightButton { get; } = new Controls.ButtonControl();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        public bool isPressed { get; internal set; }
        public bool wasPressedThisFrame { get; internal set; }
    }

    public sealed class KeyControl : ButtonControl { }
}
