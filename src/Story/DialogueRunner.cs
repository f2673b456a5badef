using System;
using UnityEngine;

namespace Torvono.Story
{
    /// <summary>One line of dialogue - both languages, shown together on screen.</summary>
    [Serializable]
    public struct DialogueLine
    {
        public string Speaker;
        public string SpeakerArabic;
        public string English;
        public string Arabic;

        public DialogueLine(string speaker, string speakerArabic, string english, string arabic)
        {
            Speaker = speaker; SpeakerArabic = speakerArabic; English = english; Arabic = arabic;
        }
    }

    /// <summary>
    /// Runs a conversation: Torvono walks up to someone and talks (walk up and click to talk
    /// is the design - no menu buttons). The dialogue box shows the English line
    /// and its Arabic translation at the same time. The advance input moves it on.
    /// </summary>
    public class DialogueRunner : MonoBehaviour
    {
        public static DialogueRunner Instance { get; private set; }

        private DialogueLine[] _lines;
        private int _index;
        private Action _onDone;
        /// <summary>
        /// Compared with Time.frameCount in Update.
        /// </summary>
        private int _openedFrame;     // the click that started the conversation must not also advance it

        /// <summary>
        /// A null line array means no conversation is open; Close relies on this.
        /// </summary>
        public bool IsOpen => _lines != null;
        public DialogueLine Current => IsOpen ? _lines[_index] : default;
        public int Index => _index;
        public int Count => _lines?.Length ?? 0;

        private void Awake() => Instance = this;
        /// <summary>
        /// Releases the input block if the runner is destroyed mid-conversation.
        /// </summary>
        private void OnDestroy() { if (Instance == this) Core.TorvonoInput.Block("dialogue", false); }

        /// <summary>Shows a sequence of lines; calls <paramref name="onDone"/> when it ends.</summary>
        public void Play(DialogueLine[] lines, Action onDone = null)
        {
            // An empty or null conversation finishes at once, so callers' completion still runs.
            if (lines == null || lines.Length == 0) { onDone?.Invoke(); return; }
            _lines = lines;
            _index = 0;
            _onDone = onDone;
            // The frame is recorded so the opening click doesn't also skip the first line.
            _openedFrame = Time.frameCount;
            Core.TorvonoInput.Block("dialogue", true);
        }

        private void Update()
        {
            if (!IsOpen || Time.frameCount == _openedFrame) return;
            if (Core.TorvonoInput.AdvancePressed) Next();
        }

        /// <summary>Advance one line.</summary>
        public void Next()
        {
            if (!IsOpen) return;
            _index++;
            if (_index >= _lines.Length) Close();
        }

        /// <summary>End the conversation now.</summary>
        public void Finish()
        {
            if (IsOpen) Close();
        }

        private void Close()
        {
            // The callback is held and the state cleared first, so a callback that starts a new
            // conversation isn't wiped out.
            Action done = _onDone;
            _lines = null;
            _onDone = null;
            Core.TorvonoInput.Block("dialogue", false);
            done?.Invoke();
        }
    }
}
