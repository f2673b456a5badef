// Stand-in for Unity's input system controls (no Unity here), written from the game's calls: buttons and 2D values the loop sets.
namespace UnityEngine.InputSystem.Controls
{
    /// <summary>A button: held, and whether it went down on this frame.</summary>
    public class ButtonControl : InputControl<float>
    {
        private bool _down;
        private bool _downThisFrame;

        public bool isPressed => _down;

        public bool wasPressedThisFrame => _downThisFrame;

        public override float ReadValue() => _down ? 1f : 0f;

        /// <summary>A new frame: nothing has gone down on it yet.</summary>
        internal void NewFrame() => _downThisFrame = false;

        internal void Set(bool down)
        {
            if (down && !_down) _downThisFrame = true;
            _down = down;
        }
    }

    /// <summary>A key of the keyboard.</summary>
    public class KeyControl : ButtonControl
    {
    }

    /// <summary>A 2D value: a movement, the wheel, a stick.</summary>
    public class Vector2Control : InputControl<Vector2>
    {
        internal Vector2 Value;

        public override Vector2 ReadValue() => Value;
    }

    /// <summary>A thumbstick.</summary>
    public class StickControl : Vector2Control
    {
    }

    /// <summary>A pad's four-way cross.</summary>
    public class DpadControl : Vector2Control
    {
        public ButtonControl up { get; } = new ButtonControl();
        public ButtonControl down { get; } = new ButtonControl();
        public ButtonControl left { get; } = new ButtonControl();
        public ButtonControl right { get; } = new ButtonControl();
    }
}
