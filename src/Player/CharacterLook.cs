using UnityEngine;

namespace Torvono.Player
{
    /// <summary>
    /// The look, name and created flag of a character model. Apply finds the model's parts by
    /// name anywhere below this object (inactive ones too) and colours and shows them:
    /// "Head" skin, "Eyes" eyes, "Body" thobe or dress; "Hair" and "Beard" on a man unless
    /// shaved or none; "Ghutra" and "Bisht" on a man, "Shayla" and "Abaya" on a woman, in
    /// the headwear and cloak colours. A man's ghutra and bisht sit inside the class outfits
    /// that wear them, so they show with those outfits; a woman's are worn over every outfit.
    /// </summary>
    public class CharacterLook : MonoBehaviour
    {
        public CharacterAppearance Current { get; private set; } = new CharacterAppearance();
        public string CharacterName { get; set; } = "";
        /// <summary>Whether the player has made this character in the creator.</summary>
        public bool Created { get; set; }

        // The model is dressed once it is built, in the default look until one is applied.
        void Start() => Apply(Current);

        public void Apply(CharacterAppearance look)
        {
            Current = look.Copy();
            Dress(transform, look);
        }

        static void Dress(Transform parent, CharacterAppearance look)
        {
            bool man = !look.female;
            for (int i = 0; i < parent.childCount; i++)
            {
                Transform part = parent.GetChild(i);
                switch (part.name)
                {
                    case "Head": Set(part, true, CharacterAppearance.Skins[look.skin]); break;
                    case "Eyes": Set(part, true, CharacterAppearance.Eyes[look.eyes]); break;
                    case "Body": Set(part, true, CharacterAppearance.Cloths[look.cloth]); break;
                    case "Hair": part.gameObject.SetActive(man && CharacterAppearance.HairNames[look.hair] != "Shaved"); break;
                    case "Beard": part.gameObject.SetActive(man && CharacterAppearance.BeardNames[look.beard] != "None"); break;
                    case "Ghutra": Set(part, man, CharacterAppearance.Heads[look.head]); break;
                    case "Shayla": Set(part, !man, CharacterAppearance.Heads[look.head]); break;
                    case "Bisht": Set(part, man, CharacterAppearance.Outers[look.outer]); break;
                    case "Abaya": Set(part, !man, CharacterAppearance.Outers[look.outer]); break;
                }
                Dress(part, look);
            }
        }

        static void Set(Transform part, bool shown, Color color)
        {
            part.gameObject.SetActive(shown);
            var renderer = part.GetComponent<Renderer>();
            if (renderer != null) renderer.material.color = color;
        }
    }
}
