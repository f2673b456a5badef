/*
 * Opening the chest shows the shared housing menu in Storage mode for this chest's plot. While
 * that menu is open for this plot, Update reads the close key and the number keys. Key 1 moves the
 * user's bag into the plot and key 2 takes everything back, each reporting how many pieces moved.
 */
using UnityEngine;
using Torvono.Story;
using Torvono.Gathering;
using Torvono.Game;
using Torvono.Core;

namespace Torvono.Housing
{
    public class StorageChest : Interactable
    {
        public HomePlot plot;

        public override string Prompt => "Open the mabeet chest";
        public override string PromptArabic => "افتح الصندوق المبيّت";

        public override void Interact(GameObject player)
        {
            // The menu's own E could be the very press that opened this one.
            if (HousingMenu.JustClosed) return;
            HousingMenu.Show(HousingMenu.Kind.Storage, player, plot);
        }

        private void Update()
        {
            // Every chest runs this Update, so only the one whose plot matches the open menu
            // reacts.
            if (HousingMenu.Open != HousingMenu.Kind.Storage) return;
            if (HousingMenu.Plot != plot) return;
            // Waits while JustOpened is set, so the press that opened the menu is not also read as
            // a choice here.
            if (HousingMenu.JustOpened) return;

            if (TorvonoInput.MenuClosePressed)
            {
                HousingMenu.Close();
                return;
            }

            // A user without an Inventory leaves only the close key working.
            var bag = HousingMenu.User != null
                ? HousingMenu.User.GetComponent<Inventory>() : null;
            if (bag == null) return;

            int pressed = TorvonoInput.NumberPressed;
            if (pressed == 1)
                PrototypeHUD.Show($"Stored {plot.DepositAll(bag)} pieces.");
            else if (pressed == 2)
                PrototypeHUD.Show($"Took {plot.TakeAll(bag)} pieces.");
        }
    }
}
