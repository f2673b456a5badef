using UnityEngine;
using Torvono.Story;
using Torvono.Player;
using Torvono.Core;

namespace Torvono.Housing
{
    /// <summary>
    /// The unfinished house on a home plot: interact to deliver materials for
    /// the plot's current stage.
    /// </summary>
    public class ConstructionSite : Interactable
    {
        public HomePlot plot;
        /// <summary>
        /// Falls back to a generic label when there is no plot or the plan has no current stage.
        /// </summary>
        public override string Prompt => plot != null && plot.CurrentStage != null ? $"Deliver materials ({plot.CurrentStage.Name})" : "Building site";
        public override string PromptArabic => "سلّم المواد للبنّايين";
        /// <summary>
        /// Interact uses plot without a check, so this gate must hold plot non-null.
        /// </summary>
        public override bool CanInteract => plot != null && plot.Plan != null;
        public override void Interact(GameObject player) => plot.Deliver(player);
    }
}
