using System;
using System.Collections;
using UnityEngine;
using Torvono.Player;
using Torvono.Account;
using Torvono.Core;
using Torvono.Net;

namespace Torvono.Game
{
    /// <summary>
    /// The look-maker: shape, hair, skin, eyes, clothes, name. Numbers only;
    /// the rig does the drawing, and it can be done again mid-game.
    ///
    /// Opens once, right after the first placement — and only while the hero
    /// has not been created yet.
    /// </summary>
    public class CharacterCreator : MonoBehaviour
    {
        public static CharacterCreator Instance { get; private set; }

        public static bool IsOpen { get; private set; }
        public CharacterAppearance Draft { get; private set; } = new CharacterAppearance();
        public string DraftName { get; set; } = "";

        private CharacterLook _look;
        private CharacterAppearance _before;
        private string _nameBefore;
        private readonly System.Random _rng = new System.Random();

        private void Awake() => Instance = this;

        private IEnumerator Start()
        {
            // Wait for the hero and the account to settle, then ask once —
            // not when a save already shaped this hero, nor in a batch run.
            yield return null;
            yield return null;
            while (!PlayerAccount.Settled) yield return null;
            yield return null;

            var look = Look;
            if (look != null && !look.Created && !Application.isBatchMode)
                Open();
        }

        private CharacterLook Look
        {
            get
            {
                // The look is found lazily because the hero may spawn after this object.
                if (_look == null && PlayerStats.Instance != null)
                    _look = PlayerStats.Instance.GetComponentInChildren<CharacterLook>();
                return _look;
            }
        }

        // ---------------------------------------------------------------
        // open / close
        // ---------------------------------------------------------------

        public void Open()
        {
            var look = Look;
            if (look == null) return;
            // Undo target: the look as it was when the screen opened.
            // Cancel puts THIS back.
            _before = look.Current.Copy();
            _nameBefore = look.CharacterName;
            Draft = look.Current.Copy();
            DraftName = string.IsNullOrEmpty(look.CharacterName)
                ? NetSession.PlayerName : look.CharacterName;
            IsOpen = true;
            TorvonoInput.Block("creator", true);
        }

        public void RandomName() => DraftName = CharacterAppearance.RandomName(Draft.female, _rng);

        /// <summary>A different gender reshapes the parts — and the name, when
        /// it was one of the stock set (made-up and loaded names stay).</summary>
        public void SetFemale(bool female)
        {
            if (Draft.female == female) return;
            Draft.female = female;
            // Checks the list of the gender being left, so a stock name from the old gender is
            // replaced.
            string[] set = female ? CharacterAppearance.MenNames : CharacterAppearance.WomenNames;
            if (Array.IndexOf(set, (DraftName ?? "").Trim()) >= 0) RandomName();
            Preview();
        }

        public void RandomLook()
        {
            Draft = CharacterAppearance.Random(_rng, Draft.female);
            Preview();
        }

        public void RandomEverything()
        {
            Draft = CharacterAppearance.Random(_rng, null);
            RandomName();
            Preview();
        }

        public void Preview() => Look?.Apply(Draft);

        public void Done()
        {
            var look = Look;
            if (look == null) return;
            string name = (DraftName ?? "").Trim();
            // A blank or space-only name falls back to a default by gender.
            if (name.Length == 0) name = Draft.female ? "Torvono" : "Diver";

            look.Apply(Draft);
            look.CharacterName = name;
            look.Created = true;
            NetSession.PlayerName = name;

            Close();
            PrototypeHUD.Show("Welcome, " + name + "!", 2.5f);
        }

        public void Cancel()
        {
            var look = Look;
            // On first creation Escape does nothing; the screen can only close through Done.
            if (look != null && !look.Created) return; // first time: the look stands
            look?.Apply(_before);
            if (look != null) look.CharacterName = _nameBefore;
            Close();
        }

        private void Close()
        {
            IsOpen = false;
            TorvonoInput.Block("creator", false);
        }

        private void Update()
        {
            if (!IsOpen) return;
            if (TorvonoInput.EscapePressed) Cancel();
        }

        private void OnDestroy()
        {
            // Releases the input block if this object goes away while open, so controls are not
            // left locked.
            if (Instance == this && IsOpen) Close();
        }
    }
}
