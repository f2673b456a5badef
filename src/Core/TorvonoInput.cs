using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using Debug = UnityEngine.Debug;

namespace Torvono.Core
{
    // Reading code asks WHAT ACTION is pressed, never which key it is. Every
    // key is one named action in this one class; change a binding here and it
    // changes everywhere. While a blocker is up every gameplay action reads
    // false. Everything goes through the new Input System (Keyboard/Mouse/
    // Gamepad).
    public static class TorvonoInput
    {
        private static readonly HashSet<string> Blockers = new HashSet<string>();
        // Frame on which the last blocker came down.
        private static int _unblockedFrame = -10;

        /// Classic mouse controls vs twin-stick.
        public static bool ClassicMouse { get; set; } = true;
        /// A gamepad plays the same actions as keyboard and mouse. The Controller option
        /// turns it off.
        public static bool ControllerEnabled { get; set; } = true;

        // The menus act on actions, not keys: a panel button announces a NUMBERED
        // action through ClickOption; the close X announces a one-shot flag. Either
        // way the click and the key are the same action.
        private static int _clickedOption;
        private static int _clickedFrame = -10;
        private static int _closeClickFrame = -10;

        public static bool GameplayBlocked => Blockers.Count > 0;

        public static void Block(string who, bool on)
        {
            bool wasBlocked = GameplayBlocked;
            // Blockers is a set, so blocking twice under one name needs one unblock, and removing
            // an unknown name changes nothing.
            if (on) Blockers.Add(who); else Blockers.Remove(who);
            if (wasBlocked && !GameplayBlocked)
            {
                _unblockedFrame = Time.frameCount;
                // Setting the latch here, not in ClearBlocks, means clearing all blockers at once
                // neither stamps the unblock frame nor latches attack.
                _attackLatch = true;   // the click that closed a panel can't drop into attack this frame
            }
        }

        /// Drop every blocker.
        public static void ClearBlocks() => Blockers.Clear();

        public static bool JustUnblocked => Time.frameCount == _unblockedFrame;

        // Set when the last blocker comes down: the input that closed a panel does
        // not also attack. The latch waits for the attack input to come up once,
        // then lets it work normally.
        private static bool _attackLatch;
        /// <summary>
        /// Reading this property can clear the latch, so it changes state when read.
        /// </summary>
        private static bool AttackLatched
        {
            get
            {
                // The latch clears only on a frame where no attack input is held, so holding the
                // button through a panel close keeps attack off until it is released and pressed
                // again.
                if (_attackLatch && !RawAttackHeld) _attackLatch = false;
                return _attackLatch;
            }
        }

        // Raw pointer buttons. The mouse actions are gameplay actions, so these
        // are gated in the properties below while a panel is open.
        private static bool RawLeftMouse => Mouse.current != null && Mouse.current.leftButton.isPressed;
        private static bool RawRightMouse => Mouse.current != null && Mouse.current.rightButton.isPressed;

        // Holding either mouse button turns the view, in game spaces only.
        public static bool MouseLookHeld => ClassicMouse && !MenuWantsPointer && !GameplayBlocked
            && (RawLeftMouse || RawRightMouse);
        /// Right-button-only hold: steering.
        public static bool MouseSteerHeld => ClassicMouse && !MenuWantsPointer && !GameplayBlocked
            && RawRightMouse;
        public static bool MouseRunHeld => ClassicMouse && !MenuWantsPointer && !GameplayBlocked && RawLeftMouse && RawRightMouse;

        /// <summary>
        /// Pad is null when the Controller option is off, so every pad read below goes quiet with
        /// it; ControllerName ignores this and still names a plugged-in pad.
        /// </summary>
        private static Gamepad Pad => ControllerEnabled ? Gamepad.current : null;
        private static bool PadDown(System.Func<Gamepad, UnityEngine.InputSystem.Controls.ButtonControl> button)
        {
            var pad = Pad;
            return pad != null && button(pad).wasPressedThisFrame;
        }

        /// The pad's name, for labels; null when nothing is plugged in.
        public static string ControllerName => Gamepad.current != null ? Gamepad.current.displayName : null;

        // A chat/chest box steals typing; then letters stop meaning actions.
        // Escape and Enter still read.
        public static bool TypingText { get; set; }

        public static Vector2 Move
        {
            get
            {
                if (GameplayBlocked) return Vector2.zero;
                Vector2 v = RawMove;
                // Holding both mouse buttons runs forward.
                if (MouseRunHeld) v.y = 1f;
                // Clamp again because the run override can set y to 1 with x still at 1, giving
                // length about 1.41 before clamping.
                return Vector2.ClampMagnitude(v, 1f);
            }
        }
        public static bool JumpPressed => !GameplayBlocked && RawJumpPressed;
        public static bool SprintHeld => !GameplayBlocked && RawSprintHeld;
        public static bool AttackHeld => !GameplayBlocked && !AttackLatched && RawAttackHeld;
        public static bool Skill2Pressed => !GameplayBlocked && RawSkill2Pressed;
        public static bool Skill3Pressed => !GameplayBlocked && RawSkill3Pressed;
        public static bool DodgePressed => !GameplayBlocked && RawDodgePressed;
        public static bool Skill4Pressed => !GameplayBlocked && KeyDown(K(KeyDigit4));
        /// Close the open window to play on: interact, Escape, the pad's east button, or the
        /// close X, counted via the close-click flag on the frame AFTER its click.
        public static bool MenuClosePressed => RawInteractPressed || KeyDown(K(KeyEscape))
            || Time.frameCount == _closeClickFrame + 1 || PadDown(g => g.buttonEast);

        /// True on frames where a panel exists and reads the mouse, so the mouse
        /// does not also turn, steer or run the player.
        public static bool MenuWantsPointer { get; set; }
        /// A panel button announces this one-shot, numbered option.
        public static void ClickOption(int number) { _clickedOption = number; _clickedFrame = Time.frameCount; }
        /// A panel's close button announces this one-shot.
        public static void ClickClose() => _closeClickFrame = Time.frameCount;
        /// <summary>
        /// A click counts on the frame after ClickOption ran, so a click made during frame 100
        /// reads here on frame 101 only; reading later than that returns 0.
        /// </summary>
        private static int ClickedOption => Time.frameCount == _clickedFrame + 1 ? _clickedOption : 0;
        /// The menu number the player picked, by keyboard (1..9) or by clicking
        /// the panel's matching button, the same answer either way (0: none).
        public static int NumberPressed
        {
            get
            {
                // A clicked option wins over a digit key pressed on the same frame.
                if (ClickedOption != 0) return ClickedOption;
                // Letters and digits mean text while typing, so digit picks return 0; only a click
                // still answers.
                if (TypingText || Keyboard.current == null) return 0;
                Key[] digits = { Key.Digit1, Key.Digit2, Key.Digit3, Key.Digit4, Key.Digit5, Key.Digit6, Key.Digit7, Key.Digit8, Key.Digit9 };
                for (int i = 0; i < digits.Length; i++) if (Keyboard.current[digits[i]].wasPressedThisFrame) return i + 1;
                return 0;
            }
        }
        // Dev only: read inside the Editor or a Development build.
        public static bool DevMaterialsPressed => (Application.isEditor || Debug.isDebugBuild) && KeyDown(K(KeyF9));
        public static bool RespawnPressed => !GameplayBlocked && KeyDown(K(KeyF1));
        public static bool SavePressed => KeyDown(K(KeyF5));
        public static bool MountPressed => !GameplayBlocked && KeyDown(K(KeyX));
        public static bool MapPressed => KeyDown(K(KeyM));
        /// <summary>
        /// Space for swimming reads through isPressed, not KeyDown, so the typing check is written
        /// out here.
        /// </summary>
        public static bool SwimUpHeld => !GameplayBlocked && ((!TypingText && Keyboard.current != null && Keyboard.current.spaceKey.isPressed)
            || (Pad != null && Pad.buttonSouth.isPressed));
        public static bool SwimDownHeld => !GameplayBlocked && !TypingText && Keyboard.current != null
            && (Keyboard.current.leftCtrlKey.isPressed || Keyboard.current.rightCtrlKey.isPressed);
        public static bool UpdatePressed => KeyDown(K(KeyU));      // system key: not gated
        public static bool OnlinePressed => KeyDown(K(KeyO));      // system key: not gated
        public static bool HealPressed => !GameplayBlocked && (KeyDown(K(KeyDigit6)) || PadDown(g => g.leftTrigger));

        /// The skill slot pressed, by key or pad button: 1..8, or 0 for none.
        public static int SkillSlotPressed
        {
            get
            {
                if (GameplayBlocked) return 0;
                if (RawSkill2Pressed) return 1;
                if (RawSkill3Pressed) return 2;
                // SlotKeys index 0 maps to slot 3, so digit 4 gives 3 and digit 0 gives 8; keys
                // are checked before pad buttons and the first match wins.
                for (int i = 0; i < SlotKeys.Length; i++) if (KeyDown(K(SlotKeys[i]))) return i + 3;
                if (PadDown(g => g.leftShoulder)) return 3;
                if (PadDown(g => g.rightTrigger)) return 4;
                if (PadDown(g => g.dpad.left)) return 5;
                if (PadDown(g => g.dpad.down)) return 6;
                if (PadDown(g => g.dpad.right)) return 7;
                if (PadDown(g => g.rightStickButton)) return 8;
                return 0;
            }
        }
        public static bool ClassMenuPressed => !GameplayBlocked && KeyDown(K(KeyC));
        public static bool ChooseFirstPressed => KeyDown(K(KeyDigit1)) || ClickedOption == 1;
        public static bool ChooseSecondPressed => KeyDown(K(KeyDigit2)) || ClickedOption == 2;
        public static bool ChooseThirdPressed => KeyDown(K(KeyDigit3)) || ClickedOption == 3;
        /// Interact, but NOT on the frame the last blocker came down: the press that
        /// closed a panel must not also interact.
        public static bool InteractPressed => !GameplayBlocked && !JustUnblocked && RawInteractPressed;
        /// Any advance press: interact, jump, a left click or Enter.
        public static bool AdvancePressed => RawInteractPressed || RawJumpPressed || ClickPressed || KeyDown(K(KeyEnter));

        /// Q/E turn: E turns right, Q turns left.
        public static float Turn
        {
            get
            {
                if (GameplayBlocked) return 0f;
                var kb = Keyboard.current; if (kb == null || TypingText) return 0f;
                // Holding Q and E together cancels to 0.
                return (kb.eKey.isPressed ? 1f : 0f) - (kb.qKey.isPressed ? 1f : 0f);
            }
        }

        public static bool HelpPressed => KeyDown(K(KeyH));
        public static bool LanguagePressed => KeyDown(K(KeyL));
        public static bool InventoryPressed => !GameplayBlocked && (KeyDown(K(KeyI)) || KeyDown(K(KeyB))
            || PadDown(g => g.selectButton));
        public static bool OptionsPressed => KeyDown(K(KeyP)) || PadDown(g => g.startButton);
        public static bool EscapePressed => KeyDown(K(KeyEscape));
        public static Vector2 Look
        {
            get
            {
                // Mouse: per-frame delta (already framerate-independent).
                Vector2 look = Mouse.current != null ? Mouse.current.delta.ReadValue() : Vector2.zero;
                Gamepad pad = Pad;
                // The stick reads in -1..1, so scale by time to turn it into a per-frame delta:
                // full tilt at 60 fps adds 15 per frame.
                if (pad != null) look += pad.rightStick.ReadValue() * 900f * Time.deltaTime;   // same px-ish/sec scale as the mouse
                return look;
            }
        }
        public static float Zoom
        {
            get
            {
                float s = Mouse.current != null ? Mouse.current.scroll.ReadValue().y : 0f;
                // Any scroll past the small dead zone becomes one step, +1 or -1, whatever its
                // size.
                return Mathf.Abs(s) > 0.01f ? Mathf.Sign(s) : 0f;
            }
        }
        public static bool ClickPressed => Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame;

        // --- Raw / key-down groundwork feeding the actions above ---
        static Vector2 RawMove
        {
            get
            {
                Vector2 v = Vector2.zero;
                var kb = Keyboard.current;
                if (kb != null && !TypingText)
                {
                    v.x = ((kb.dKey.isPressed || kb.rightArrowKey.isPressed) ? 1f : 0f)
                        - ((kb.aKey.isPressed || kb.leftArrowKey.isPressed) ? 1f : 0f);
                    v.y = ((kb.wKey.isPressed || kb.upArrowKey.isPressed) ? 1f : 0f)
                        - ((kb.sKey.isPressed || kb.downArrowKey.isPressed) ? 1f : 0f);
                }
                Gamepad pad = Pad;
                if (pad != null)
                {
                    Vector2 stick = pad.leftStick.ReadValue();
                    // Whichever input is pushed further wins; with W held (length 1) a half-tilted
                    // stick does not override it, a fully tilted one does not either since it must
                    // be strictly longer.
                    if (stick.sqrMagnitude > v.sqrMagnitude) v = stick;      // stick takes over while pushed
                }
                return Vector2.ClampMagnitude(v, 1f);
            }
        }
        static bool RawJumpPressed => KeyDown(Key.Space) || (Pad != null && Pad.buttonSouth.wasPressedThisFrame);
        static bool RawSprintHeld => (!TypingText && Keyboard.current != null && Keyboard.current.leftShiftKey.isPressed)
                                  || (Pad != null && Pad.leftStickButton.isPressed);
        static bool RawAttackHeld =>
            // The left mouse button attacks only in twin-stick mode; 1 (unless typing) and the
            // pad's west button always do.
            (!ClassicMouse && Mouse.current != null && Mouse.current.leftButton.isPressed)
            || (!TypingText && Keyboard.current != null && Keyboard.current.digit1Key.isPressed)
            || (Pad != null && Pad.buttonWest.isPressed);

        static bool RawSkill2Pressed => KeyDown(Key.Digit2) || (Pad != null && Pad.buttonNorth.wasPressedThisFrame);
        static bool RawSkill3Pressed => KeyDown(Key.Digit3) || (Pad != null && Pad.rightShoulder.wasPressedThisFrame);
        static bool RawDodgePressed => KeyDown(Key.V) || (Pad != null && Pad.buttonEast.wasPressedThisFrame);
        static bool RawInteractPressed => KeyDown(Key.F) || (Pad != null && Pad.dpad.up.wasPressedThisFrame);

        // The action keys' ids: each indexes Keys below.
        const int KeyF1 = 0, KeyH = 1, KeyEscape = 2, KeyEnter = 3, KeyL = 4, KeyDigit4 = 5, KeyC = 6, KeyDigit1 = 7, KeyDigit2 = 8, KeyI = 9,
                  KeyB = 10, KeyDigit6 = 11, KeyDigit5 = 12, KeyDigit7 = 13, KeyDigit8 = 14, KeyDigit9 = 15, KeyDigit0 = 16,
                  KeyF9 = 17, KeyF5 = 18, KeyDigit3 = 19, KeyM = 20, KeyO = 21, KeyP = 22, KeyU = 23, KeyX = 24;
        // The skill rail keys: slots 3..8.
        static readonly int[] SlotKeys = { KeyDigit4, KeyDigit5, KeyDigit7, KeyDigit8, KeyDigit9, KeyDigit0 };
        static readonly UnityEngine.InputSystem.Key[] Keys =
        {
            Key.F1, Key.H, Key.Escape, Key.Enter, Key.L, Key.Digit4, Key.C, Key.Digit1, Key.Digit2, Key.I,
            Key.B, Key.Digit6, Key.Digit5, Key.Digit7, Key.Digit8, Key.Digit9, Key.Digit0,
            Key.F9, Key.F5, Key.Digit3, Key.M, Key.O, Key.P, Key.U, Key.X
        };

        /// <summary>
        /// Ids index Keys, so the constants above and this array must stay in the same order and
        /// length.
        /// </summary>
        static UnityEngine.InputSystem.Key K(int id) => Keys[id];

        /// <summary>
        /// Escape and Enter still read while typing so a text box can be closed or submitted; every
        /// other key is silent.
        /// </summary>
        static bool KeyDown(Key key) => (!TypingText || key == Key.Escape || key == Key.Enter)
                                        && Keyboard.current != null && Keyboard.current[key].wasPressedThisFrame;
    }
}
