using UnityEngine;
using Torvono.Player;
using Torvono.Story;
using Torvono.Core;

namespace Torvono.Mounts
{
    /// <summary>
    /// The stable's stall: interacting opens it for the player (Open/User) and
    /// blocks other input until it is closed again.
    /// </summary>
    public class Stable : Interactable
    {
        /// <summary>
        /// Static: only one stall can be open at a time across all stables.
        /// </summary>
        public static Stable Open { get; private set; }
        public static GameObject User { get; private set; }
        public string townName = "Al-Qibla";
        public override string Prompt => "Stable (horses)";
        public override string PromptArabic => "الإسطبل: الخيل";

        public override void Interact(GameObject player)
        {
            // Interact and Close can fire on the same frame from one key; this frame check stops
            // the menu reopening at once.
            if (Time.frameCount == _closedFrame) return; // the key that closes must not reopen
            Open = this;
            User = player;
            _openedFrame = Time.frameCount;
            // Must pair with the unblock in Close, or input stays blocked.
            TorvonoInput.Block("stable", true);
        }

        /// <summary>Closing for one stable closes whichever one is open.</summary>
        public static void Close()
        {
            if (Open == null) return;
            _closedFrame = Time.frameCount;
            Open = null;
            User = null;
            TorvonoInput.Block("stable", false);
        }

        private static int _closedFrame = -1;
        int _openedFrame;

        void Update()
        {
            // Skips the opening frame so the key that opened the stall does not also close it.
            if (Open != this || Time.frameCount == _openedFrame) return;
            if (TorvonoInput.MenuClosePressed || TorvonoInput.EscapePressed) Close();
        }

        protected override void OnDisable()
        {
            // A stall that is disabled while open would otherwise leave input blocked.
            if (Open == this) Close();
            base.OnDisable();
        }
    }
}
