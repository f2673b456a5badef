using UnityEngine;
using Torvono.Player;
using Torvono.Account;
using Torvono.Core;
using Torvono.Story;

namespace Torvono.Game
{
    /// <summary>
    /// The three calls as a first-play screen. Opens on first load and
    /// reopens with C.
    /// </summary>
    public class ClassSelect : MonoBehaviour
    {
        public static ClassSelect Instance { get; private set; }

        public PlayerCombat combat;
        public bool IsOpen { get; private set; }

        private void Awake() => Instance = this;

        private void Start()
        {
            // Open on first load, except in a batch run.
            if (!Application.isBatchMode) Open();
        }

        public void Open()
        {
            IsOpen = true;
            TorvonoInput.Block("class", true);
        }

        public void Choose(PlayerClass playerClass)
        {
            if (combat != null) combat.SetClass(playerClass);
            IsOpen = false;
            TorvonoInput.Block("class", false);
            PrototypeHUD.Show("You are a " + PlayerCombat.ClassName(playerClass)
                + ".   Press C to change class.", 3f);
        }

        private void Update()
        {
            if (IsOpen)
            {
                // Both screens open on first load; the class pick waits until the look is done.
                if (CharacterCreator.IsOpen) return; // the look-maker comes first
                if (PlayerAccount.ScreenOpen) return; // an account screen has
                                                     // the number keys
                if (TorvonoInput.ChooseFirstPressed) Choose(PlayerClass.Diver);
                else if (TorvonoInput.ChooseSecondPressed) Choose(PlayerClass.Nahham);
                else if (TorvonoInput.ChooseThirdPressed) Choose(PlayerClass.Nokhatha);
                // While open, the C key is not read, so the menu cannot reopen on itself.
                return;
            }

            // No reopening while a conversation is open.
            bool inDialogue = DialogueRunner.Instance != null
                && DialogueRunner.Instance.IsOpen;
            if (!inDialogue && TorvonoInput.ClassMenuPressed)
                Open();
        }
    }
}
