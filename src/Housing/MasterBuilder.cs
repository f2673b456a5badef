using Torvono.Core;
using Torvono.Player;
using UnityEngine;

namespace Torvono.Housing
{
    /// <summary>
    /// The master builder's sign: pick a house size, press that number; 8 rents
    /// the plot and 9 buys it.  If a plan can't start, the menu just explains
    /// and stays open.
    /// </summary>
    public class MasterBuilder : Story.Interactable
    {
        public HomePlot plot;
        public string displayName = "Ustad Hamad";
        public string arabicName = "الأستاد حمد";
        [Tooltip("A plot's sign rather than a person: lease the plot and plan the house here.")]
        public bool isSign;

        public override string Prompt =>
            isSign ? $"{displayName}: lease and build" : $"Talk to {displayName} (builder)";
        public override string PromptArabic => isSign ? "قسيمة للإيجار والبناء" : $"كلّم {arabicName}";

        public override void Interact(GameObject player)
        {
            // Stops the press that closed the menu from reopening it on the same frame.
            if (HousingMenu.JustClosed) return;
            HousingMenu.Show(HousingMenu.Kind.Builder, player, plot);
        }

        private void Update()
        {
            // Each builder answers only for its own plot, and never on the frame the menu opened.
            if (HousingMenu.Open != HousingMenu.Kind.Builder || HousingMenu.Plot != plot || HousingMenu.JustOpened) return;
            if (TorvonoInput.MenuClosePressed) { HousingMenu.Close(); return; }

            int pressed = TorvonoInput.NumberPressed;
            if (pressed == 0) return;

            var stats = HousingMenu.User.GetComponent<PlayerStats>();
            // 8 and 9 are checked before sizes, so a plot with eight or more sizes cannot pick
            // those by number.
            if (pressed == 8) { plot.TryRent(stats); return; }                  // 8: rent
            if (pressed == 9) { plot.TryBuy(stats); return; }                   // 9: buy
            // The menu closes only when a plan starts; any refusal leaves it open with the reason
            // shown.
            if (pressed >= 1 && pressed <= plot.allowedSizes.Length && plot.StartPlan(plot.allowedSizes[pressed - 1]))
                HousingMenu.Close();
        }
    }
}
