// Stand-in for Unity's input system (no Unity here), written from the game's calls: the loop feeds keyboard and mouse a frame later.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine
{
    public static partial class EngineLoop
    {
        private static readonly List<(int frame, Action change)> QueuedInput = new List<(int, Action)>();

        /// <summary>Input for the frame now starting: what went down last frame is no longer new,
        /// movement and wheel start from zero, then the changes queued for this frame land in order.</summary>
        static partial void BeginFrameDevices()
        {
            Mouse mouse = Mouse.current;
            foreach (KeyControl key in Keyboard.current.Keys) key.NewFrame();
            mouse.leftButton.NewFrame();
            mouse.rightButton.NewFrame();
            mouse.delta.Value = Vector2.zero;
            mouse.scroll.Value = Vector2.zero;
            var due = QueuedInput.FindAll(q => q.frame <= Time.frameCount);
            QueuedInput.RemoveAll(q => q.frame <= Time.frameCount);
            foreach (var (_, change) in due) change();
        }

        /// <summary>Queues a change for the next frame, or that many frames after it.</summary>
        private static void QueueInput(int framesAfterNext, Action change) => QueuedInput.Add((Time.frameCount + 1 + framesAfterNext, change));

        /// <summary>The key is down from the next frame until Release.</summary>
        public static void Press(Key key) => QueueInput(0, () => Keyboard.current[key].Set(true));

        /// <summary>The key is up from the next frame.</summary>
        public static void Release(Key key) => QueueInput(0, () => Keyboard.current[key].Set(false));

        /// <summary>The key goes down on the next frame and up on the one after.</summary>
        public static void Tap(Key key)
        {
            Press(key);
            QueueInput(1, () => Keyboard.current[key].Set(false));
        }

        /// <summary>A mouse button (0 left, 1 right) goes down or up on the next frame.</summary>
        public static void MouseButton(int button, bool down) => QueueInput(0, () => MouseButtonControl(button).Set(down));

        /// <summary>The mouse moves by that much on the next frame (y up, as the input system's delta).</summary>
        public static void MoveMouse(float dx, float dy) => QueueInput(0, () =>
        {
            Mouse mouse = Mouse.current;
            mouse.delta.Value += new Vector2(dx, dy);
            mouse.Position = Cursor.lockState == CursorLockMode.Locked
                ? new Vector2(Screen.width / 2f, Screen.height / 2f)
                : new Vector2(Mathf.Clamp(mouse.Position.x + dx, 0f, Screen.width), Mathf.Clamp(mouse.Position.y - dy, 0f, Screen.height));
        });

        /// <summary>The wheel turns by that much on the next frame.</summary>
        public static void Scroll(float dy) => QueueInput(0, () => Mouse.current.scroll.Value += new Vector2(0f, dy));

        /// <summary>A left click at that screen point: the pointer goes there and the left button
        /// goes down on the next frame, up on the one after.</summary>
        internal static void ClickAt(Vector2 point)
        {
            QueueInput(0, () =>
            {
                Mouse.current.Position = point;
                Mouse.current.leftButton.Set(true);
            });
            QueueInput(1, () => Mouse.current.leftButton.Set(false));
        }

        private static ButtonControl MouseButtonControl(int button) => button == 0 ? Mouse.current.leftButton : Mouse.current.rightButton;
    }
}
