/*
 * An oyster the player opens once. Interact marks it open, rolls LootTable, credits PlayerStats
 * and shows the loot on the HUD, then raises the static Opened event. Update then eases the lid
 * and glow open over openSeconds and deactivates the object vanishAfterSeconds later. Present
 * resets a deactivated shell so the same object can be shown again with a new rarity. Name,
 * ArabicName and Tint map rarity to text and colour, and any rarity not listed falls back to the
 * Time values.
 */
using System;
using UnityEngine;
using Torvono.Player;
using Torvono.Story;
using Torvono.Game;

namespace Torvono.Loot
{
    /// <summary>
    /// An oyster: walk up, press E, the shell gapes and rarity-bound loot
    /// spills. Rarity decides the shell's tint and its contents.
    /// </summary>
    public class OysterChest : Interactable
    {
        public OysterRarity rarity = OysterRarity.Blue;
        public Transform lid;
        public Light glow;
        public Renderer[] shellRenderers;
        public float openSeconds = 1.2f;
        public float vanishAfterSeconds = 4f;

        public bool IsOpen { get; private set; }

        public string achievement;

        /// <summary>
        /// Lid progress from 0 (closed) to 1 (fully open), advanced only by Update.
        /// </summary>
        float _openT;
        /// <summary>
        /// A value of -1 means no vanish is scheduled, because Update only acts when the value is
        /// above 0.
        /// </summary>
        float _vanishAt = -1f;

        /// <summary>
        /// Static, so one subscriber hears about every chest and gets the chest with its roll.
        /// </summary>
        public static event Action<OysterChest, LootRoll> Opened;

        public override string Prompt => "Open " + Name(rarity);
        public override string PromptArabic => "افتح " + ArabicName(rarity);
        public override bool CanInteract => !IsOpen;

        /// <summary>Show this shell again, closed, in <paramref name="value"/>'s dress.</summary>
        public void Present(OysterRarity value)
        {
            rarity = value;
            IsOpen = false;
            _openT = 0f;
            _vanishAt = -1f;
            // Update only rotates the lid while opening, so the closed pose has to be restored
            // here.
            if (lid != null) lid.localRotation = Quaternion.identity;
            gameObject.SetActive(true);
            // Re-tints the renderers and glow for the new rarity.
            ApplyLook();
        }

        void Start() { ApplyLook(); }

        public override void Interact(GameObject player)
        {
            // Guards a second call; IsOpen also turns CanInteract off.
            if (IsOpen) return;
            IsOpen = true;
            // With the defaults, the shell disappears 1.2 + 4 = 5.2 seconds after opening.
            _vanishAt = Time.time + openSeconds + vanishAfterSeconds;

            var roll = LootTable.Roll(rarity);
            var stats = player.GetComponent<PlayerStats>();
            // Without PlayerStats the rupees and experience are not credited, but the HUD and the
            // event still report the roll.
            if (stats != null)
            {
                if (roll.Rupees > 0) stats.AddRupees(roll.Rupees);
                if (roll.Xp > 0) stats.AddXp(roll.Xp);
            }
            if (PrototypeHUD.Instance != null) PrototypeHUD.Instance.ShowLoot(Name(rarity), Tint(rarity), roll);
            if (!string.IsNullOrEmpty(achievement))
                PrototypeHUD.Show("Achievement unlocked:  " + achievement, 6f);
            Opened?.Invoke(this, roll);
        }

        void Update()
        {
            if (IsOpen && _openT < 1f)
            {
                // Steps by deltaTime / openSeconds, so progress reaches 1 after openSeconds and
                // then stops the animation.
                _openT = Mathf.MoveTowards(_openT, 1f, Time.deltaTime / openSeconds);
                // Cubic ease-out: progress 0.5 gives 1 - 0.125 = 0.875.
                float e = 1f - Mathf.Pow(1f - _openT, 3f); // ease-out
                if (lid != null) lid.localRotation = Quaternion.Euler(75f * e, 0, 0);
                // The glow rises from the 2 that ApplyLook sets up to 14.
                if (glow != null) glow.intensity = Mathf.Lerp(2f, 14f, e);
            }
            // Only deactivates the object; Present reactivates it.
            if (_vanishAt > 0 && Time.time > _vanishAt)
                gameObject.SetActive(false);
        }

        static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");

        void ApplyLook()
        {
            // GetPropertyBlock loads each renderer's existing overrides first, so only _BaseColor
            // changes and the shared material stays untouched.
            var block = new MaterialPropertyBlock();
            foreach (var rend in shellRenderers)
            {
                if (rend == null) continue;
                rend.GetPropertyBlock(block);
                // Blends a neutral grey 55% of the way toward the rarity tint.
                block.SetColor(BaseColorId,
                    Color.Lerp(new Color(0.55f, 0.56f, 0.54f), Tint(rarity), 0.55f));
                rend.SetPropertyBlock(block);
            }
            if (glow != null) { glow.color = Tint(rarity); glow.intensity = 2f; }
        }

        public static string Name(OysterRarity r) => r switch
        {
            OysterRarity.Common => "Common Oyster",
            OysterRarity.Blue => "Blue Oyster",
            OysterRarity.Purple => "Purple Oyster",
            OysterRarity.Gold => "Golden Oyster",
            _ => "Oyster of Time",
        };

        public static string ArabicName(OysterRarity r) => r switch
        {
            OysterRarity.Common => "محارة عادية",
            OysterRarity.Blue => "محارة زرقاء",
            OysterRarity.Purple => "محارة بنفسجية",
            OysterRarity.Gold => "محارة ذهبية",
            _ => "محارة الزمن",
        };

        public static Color Tint(OysterRarity r) => r switch
        {
            OysterRarity.Common => new Color(0.75f, 0.78f, 0.78f),
            OysterRarity.Blue => new Color(0.30f, 0.60f, 1.00f),
            OysterRarity.Purple => new Color(0.66f, 0.40f, 0.95f),
            OysterRarity.Gold => new Color(1.00f, 0.78f, 0.25f),
            _ => new Color(0.60f, 1.00f, 0.90f),
        };
    }
}
