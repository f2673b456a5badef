using UnityEngine;

namespace Torvono.Story
{
    /// <summary>
    /// A character Torvono can walk up to and talk to (walk up and click to talk -
    /// no menu buttons). The optional marker is shown above the head while there is something
    /// to say, and stays hidden otherwise.
    /// </summary>
    public class Npc : Interactable
    {
        public string displayName = "Nokhatha Bu Saleh";
        public string arabicName = "النوخذة بو صالح";
        /// <summary>
        /// Kept up to date by the quest; it decides whether the marker shows.
        /// </summary>
        public bool HasSomethingToSay { get; set; } = true;
        public Transform marker;

        public override string Prompt => "Talk to " + displayName;
        public override string PromptArabic => "كلّم " + arabicName;

        private Vector3 _markerBase;

        /// <summary>The same body Torvono has; it takes its talking pose while a conversation is open.</summary>
        public Torvono.Player.HumanoidRig rig;

        private void Start()
        {
            if (marker != null) _markerBase = marker.localPosition;
        }

        private void Update()
        {
            // Every NPC with a rig takes its talking pose while any conversation is open, not only
            // its own.
            if (rig != null)
                rig.talking = DialogueRunner.Instance != null && DialogueRunner.Instance.IsOpen;
            if (marker == null) return;
            marker.gameObject.SetActive(HasSomethingToSay);
            // The marker bobs 0.12 units up and down around its starting spot while it spins.
            marker.localPosition = _markerBase + Vector3.up * Mathf.Sin(Time.time * 2.5f) * 0.12f;
            marker.Rotate(0f, 90f * Time.deltaTime, 0f, Space.World);
        }

        public override void Interact(GameObject player)
        {
            // Face the player, then let the quest decide what is said.
            Vector3 toPlayer = player.transform.position - transform.position;
            toPlayer.y = 0f;
            // A player standing almost on top of the NPC leaves its facing alone, since
            // LookRotation needs a non-zero direction.
            if (toPlayer.sqrMagnitude > 0.01f)
                transform.rotation = Quaternion.LookRotation(toPlayer);

            if (QuestManager.Instance != null)
                QuestManager.Instance.TalkTo(this);
        }
    }
}
