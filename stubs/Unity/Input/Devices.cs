// Stand-in for Unity's input system (no Unity here), written from the game's calls: keyboard, mouse and a gamepad never plugged in.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    /// <summary>The keys, named as the input system names them.</summary>
    public enum Key
    {
        Space, Enter, Tab, Backspace, Escape,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl,
        LeftArrow, RightArrow, UpArrow, DownArrow,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    /// <summary>A device or one of its controls.</summary>
    public class InputControl
    {
        public string displayName { get; internal set; }
    }

    /// <summary>A control whose state reads as a value.</summary>
    public abstract class InputControl<TValue> : InputControl
    {
        public abstract TValue ReadValue();
    }

    /// <summary>The keyboard; its keys go down and up as the loop's input says.</summary>
    public class Keyboard : InputControl
    {
        private readonly KeyControl[] _keys;

        internal Keyboard()
        {
            displayName = "Keyboard";
            _keys = Enum.GetValues<Key>().Select(k => new KeyControl { displayName = k.ToString() }).ToArray();
        }

        public static Keyboard current { get; } = new Keyboard();

        internal IEnumerable<KeyControl> Keys => _keys;

        public KeyControl this[Key key] => _keys[(int)key];

        public KeyControl aKey => this[Key.A];
        public KeyControl dKey => this[Key.D];
        public KeyControl eKey => this[Key.E];
        public KeyControl qKey => this[Key.Q];
        public KeyControl sKey => this[Key.S];
        public KeyControl wKey => this[Key.W];
        public KeyControl digit1Key => this[Key.Digit1];
        public KeyControl spaceKey => this[Key.Space];
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl leftCtrlKey => this[Key.LeftCtrl];
        public KeyControl rightCtrlKey => this[Key.RightCtrl];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
    }

    /// <summary>A pointing device: how far it moved this frame, and (for IMGUI) where it is.</summary>
    public class Pointer : InputControl
    {
        public Vector2Control delta { get; } = new Vector2Control();

        /// <summary>Where the pointer is, in screen pixels from the top-left corner (GUI screen space).</summary>
        internal Vector2 Position;
    }

    /// <summary>The mouse: two buttons, the wheel and its movement; it starts at the screen's centre.</summary>
    public class Mouse : Pointer
    {
        internal Mouse()
        {
            displayName = "Mouse";
            Position = new Vector2(Screen.width / 2f, Screen.height / 2f);
        }

        public static Mouse current { get; } = new Mouse();

        public ButtonControl leftButton { get; } = new ButtonControl { displayName = "Left Button" };

        public ButtonControl rightButton { get; } = new ButtonControl { displayName = "Right Button" };

        public Vector2Control scroll { get; } = new Vector2Control();
    }

    /// <summary>A game pad. None is ever plugged in here, so current is always null.</summary>
    public class Gamepad : InputControl
    {
        internal Gamepad()
        {
        }

        public static Gamepad current => null;

        public ButtonControl buttonEast { get; } = new ButtonControl();
        public ButtonControl buttonNorth { get; } = new ButtonControl();
        public ButtonControl buttonSouth { get; } = new ButtonControl();
        public ButtonControl buttonWest { get; } = new ButtonControl();
        public ButtonControl leftShoulder { get; } = new ButtonControl();
        public ButtonControl rightShoulder { get; } = new ButtonControl();
        public ButtonControl leftTrigger { get; } = new ButtonControl();
        public ButtonControl rightTrigger { get; } = new ButtonControl();
        public ButtonControl leftStickButton { get; } = new ButtonControl();
        public ButtonControl rightStickButton { get; } = new ButtonControl();
        public ButtonControl selectButton { get; } = new ButtonControl();
        public ButtonControl startButton { get; } = new ButtonControl();
        public DpadControl dpad { get; } = new DpadControl();
        public StickControl leftStick { get; } = new StickControl();
        public StickControl rightStick { get; } = new StickControl();
    }
}
