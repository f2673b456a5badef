// Stand-in for Unity's IMGUI (no Unity here), written from the game's calls: each frame's record and the hooks that click and type.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public static partial class EngineLoop
    {
        /// <summary>A control the game's OnGUI drew: its kind (label, button, field, slider,
        /// texture), its text (a password field's mask, a texture's name) and its rectangle on the screen.</summary>
        public sealed class DrawnControl
        {
            internal DrawnControl(string kind, string text, Rect rect)
            {
                Kind = kind;
                Text = text;
                Rect = rect;
            }

            public string Kind { get; }

            public string Text { get; }

            public Rect Rect { get; }

            /// <summary>For a button without text of its own: the labels drawn on it.</summary>
            internal string Under = "";
        }

        private static List<DrawnControl> _drawn = new List<DrawnControl>();

        /// <summary>Every control drawn in the last completed frame, in draw order.</summary>
        public static IReadOnlyList<DrawnControl> Drawn => _drawn;

        static partial void BeginGui() => GUI.BeginFrame(Mouse.current.leftButton.wasPressedThisFrame);

        static partial void EndGui()
        {
            _drawn = new List<DrawnControl>(GUI.Frame);
            GUI.TypeField = 0;
            GUI.SlideSlider = 0;
            var labels = _drawn.Where(d => d.Kind == "label" && d.Text.Length > 0).ToList();
            foreach (DrawnControl button in _drawn)
                if (button.Kind == "button" && button.Text.Length == 0)
                    button.Under = string.Join(" ", labels.Where(l => button.Rect.Contains(l.Rect.center)).Select(l => l.Text));
            if (ScreenCapture.Pending.Count == 0) return;
            string shot = ScreenText() + "\n";
            foreach (string path in ScreenCapture.Pending) File.WriteAllText(path, shot);
            ScreenCapture.Pending.Clear();
        }

        /// <summary>A left click on the Nth button drawn last frame (from 1, in draw order) whose text
        /// (or, for one without text, the labels on it) is that text, any case; with none such, the
        /// Nth that contains it. The pointer goes to its centre and the button goes down on the next
        /// frame. False if there is none.</summary>
        public static bool Click(string text, int nth = 1)
        {
            var buttons = _drawn.Where(d => d.Kind == "button")
                .Select(d => (control: d, text: d.Text.Length > 0 ? d.Text : d.Under)).ToList();
            var exact = buttons.Where(b => b.text.Equals(text, StringComparison.OrdinalIgnoreCase)).ToList();
            var matches = exact.Count > 0
                ? exact : buttons.Where(b => b.text.Contains(text, StringComparison.OrdinalIgnoreCase)).ToList();
            if (nth < 1 || matches.Count < nth) return false;
            ClickAt(matches[nth - 1].control.Rect.center);
            return true;
        }

        /// <summary>Types into text field N (from 1, as ScreenText numbers them): on the next frame
        /// it returns that text in place of its own and has the keyboard. False if there is none.</summary>
        public static bool Type(int field, string text)
        {
            if (field < 1 || _drawn.Count(d => d.Kind == "field") < field) return false;
            GUI.TypeField = field;
            GUI.TypeText = text;
            return true;
        }

        /// <summary>Sets slider N (from 1, as ScreenText numbers them): on the next frame it returns
        /// that value, within its limits, in place of its own. False if there is none.</summary>
        public static bool Slide(int slider, float value)
        {
            if (slider < 1 || _drawn.Count(d => d.Kind == "slider") < slider) return false;
            GUI.SlideSlider = slider;
            GUI.SlideValue = value;
            return true;
        }

        /// <summary>What the last completed frame shows: a line per label, button, text field and
        /// slider in draw order, fields and sliders numbered; empty labels and buttons without text
        /// are left out.</summary>
        public static string ScreenText()
        {
            var lines = new List<string>();
            int fields = 0, sliders = 0;
            foreach (DrawnControl d in _drawn)
            {
                string text = d.Text.Replace("\r", "").Replace('\n', ' ');
                if (d.Kind == "field") lines.Add($"field {++fields}: {text}");
                else if (d.Kind == "slider") lines.Add($"slider {++sliders}: {text}");
                else if ((d.Kind == "label" || d.Kind == "button") && text.Length > 0) lines.Add(d.Kind + ": " + text);
            }
            return string.Join("\n", lines);
        }
    }
}
