using UnityEngine;
using Torvono.Story;

namespace Torvono.Game
{
    /// <summary>
    /// An ancient waystone - interact to open the world map and teleport to any town you've
    /// visited.
    /// </summary>
    public class Waystone : Interactable
    {
        public string townName;
        public string townArabic;

        /// <summary>
        /// Only the English prompt names the town; the Arabic prompt is a fixed phrase and
        /// townArabic is not read here.
        /// </summary>
        public override string Prompt => "Teleport (" + townName + ")";
        public override string PromptArabic => "التنقل بين المدن";

        /// <summary>
        /// Opens the shared map; the player argument is not used.
        /// </summary>
        public override void Interact(GameObject player) => WorldMapView.Open();
    }
}
