using System.Collections.Generic;
using UnityEngine;

namespace Torvono.Story
{
    /// <summary>
    /// Something the player can walk up to and click: an NPC, a workhorse, a save stone, a gate...
    /// One click (LMB) does it all: Torvono walks close, then the action happens - talking,
    /// using a gate, saving, mounting. No menu buttons.
    /// </summary>
    public abstract class Interactable : MonoBehaviour
    {
        /// <summary>How close the player must get before LMB works.</summary>
        public float radius = 2.8f;

        /// <summary>The English part of the click hint - better yet when it tells the player what it does.</summary>
        public abstract string Prompt { get; }

        /// <summary>The Arabic part - it must always be spoken, so it must always appear.</summary>
        public virtual string PromptArabic => Prompt;

        /// <summary>Not everything is available all the time (yesterday's merchant, a closed gate...).</summary>
        public virtual bool CanInteract => true;

        /// <summary>Do it.</summary>
        public abstract void Interact(GameObject player);

        /// <summary>
        /// The registry of enabled interactables; entries join on enable and leave on disable, so
        /// subclasses overriding these must call base.
        /// </summary>
        public static readonly List<Interactable> All = new List<Interactable>();
        /// <summary>
        /// A subclass that overrides OnEnable must call base to be registered.
        /// </summary>
        protected virtual void OnEnable() => All.Add(this);
        protected virtual void OnDisable() => All.Remove(this);
    }
}
