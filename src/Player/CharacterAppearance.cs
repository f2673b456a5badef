using System.Globalization;
using UnityEngine;

namespace Torvono.Player
{
    /// <summary>
    /// A character's look as the creator makes it: man or woman and one index into each option
    /// list. The default (all zeros) is the look of a new or old save.
    /// </summary>
    public class CharacterAppearance
    {
        public bool female;
        public int skin, eyes, hair, beard, cloth, head, outer;

        public static readonly string[] MenNames =
        {
            "Abdullah", "Ahmad", "Bader", "Fahad", "Hamad", "Jassim",
            "Khalid", "Mishari", "Nasser", "Saad", "Salem", "Yousef",
        };
        public static readonly string[] WomenNames =
        {
            "Aisha", "Dalal", "Fatima", "Haya", "Hessa", "Latifa",
            "Mariam", "Munira", "Noura", "Sara", "Shaikha", "Lulwa",
        };

        public static readonly string[] SkinNames = { "Fair", "Light", "Olive", "Tan", "Brown", "Dark" };
        public static readonly Color[] Skins =
        {
            new Color(0.96f, 0.84f, 0.72f), new Color(0.90f, 0.74f, 0.60f), new Color(0.80f, 0.63f, 0.47f),
            new Color(0.70f, 0.52f, 0.37f), new Color(0.55f, 0.38f, 0.26f), new Color(0.38f, 0.26f, 0.18f),
        };

        public static readonly string[] EyeNames = { "Dark brown", "Brown", "Hazel", "Green", "Grey" };
        public static readonly Color[] Eyes =
        {
            new Color(0.20f, 0.12f, 0.07f), new Color(0.38f, 0.24f, 0.12f), new Color(0.55f, 0.45f, 0.22f),
            new Color(0.30f, 0.50f, 0.30f), new Color(0.50f, 0.55f, 0.58f),
        };

        /// <summary>Styles, not colours: "Shaved" and "None" hide the part.</summary>
        public static readonly string[] HairNames = { "Short", "Long", "Curly", "Shaved" };
        public static readonly string[] BeardNames = { "Full", "Trimmed", "Goatee", "Moustache", "None" };

        /// <summary>The thobe (men) or dress (women).</summary>
        public static readonly string[] ClothNames = { "White", "Cream", "Sand", "Grey", "Sky blue", "Olive", "Brown", "Black" };
        public static readonly Color[] Cloths =
        {
            new Color(0.96f, 0.96f, 0.94f), new Color(0.93f, 0.89f, 0.78f), new Color(0.84f, 0.75f, 0.58f),
            new Color(0.60f, 0.61f, 0.62f), new Color(0.60f, 0.76f, 0.90f), new Color(0.45f, 0.50f, 0.30f),
            new Color(0.45f, 0.32f, 0.22f), new Color(0.10f, 0.10f, 0.11f),
        };

        /// <summary>The ghutra (men) or shayla (women).</summary>
        public static readonly string[] HeadNames = { "White", "Red check", "Black", "Cream", "Navy" };
        public static readonly Color[] Heads =
        {
            new Color(0.97f, 0.97f, 0.95f), new Color(0.78f, 0.18f, 0.18f), new Color(0.08f, 0.08f, 0.09f),
            new Color(0.93f, 0.89f, 0.78f), new Color(0.14f, 0.18f, 0.35f),
        };

        /// <summary>The bisht (men) or abaya (women).</summary>
        public static readonly string[] OuterNames = { "Black", "Brown", "Camel", "Cream", "Grey", "Navy" };
        public static readonly Color[] Outers =
        {
            new Color(0.07f, 0.07f, 0.08f), new Color(0.36f, 0.24f, 0.15f), new Color(0.76f, 0.60f, 0.40f),
            new Color(0.90f, 0.85f, 0.72f), new Color(0.40f, 0.40f, 0.42f), new Color(0.12f, 0.15f, 0.30f),
        };

        public CharacterAppearance Copy() => (CharacterAppearance)MemberwiseClone();

        /// <summary>An index brought into 0..count-1, going round as the creator's arrows do.</summary>
        public static int Wrap(int value, int count) => (value % count + count) % count;

        /// <summary>Brings every choice back into its list (wrapping, as the creator shows it).</summary>
        public void Clamp()
        {
            skin = Wrap(skin, SkinNames.Length);
            eyes = Wrap(eyes, EyeNames.Length);
            hair = Wrap(hair, HairNames.Length);
            beard = Wrap(beard, BeardNames.Length);
            cloth = Wrap(cloth, ClothNames.Length);
            head = Wrap(head, HeadNames.Length);
            outer = Wrap(outer, OuterNames.Length);
        }

        /// <summary>A short text for the save and the network (well under FixedString64Bytes' 61
        /// bytes): the eight numbers, comma-separated, e.g. "0,2,1,0,3,0,1,0".</summary>
        public string Encode() => string.Join(",", female ? 1 : 0, skin, eyes, hair, beard, cloth, head, outer);

        /// <summary>The look back from <see cref="Encode"/>; "" (an old save) or a damaged text
        /// gives the default look.</summary>
        public static CharacterAppearance Decode(string text)
        {
            var look = new CharacterAppearance();
            if (string.IsNullOrEmpty(text)) return look;
            string[] parts = text.Split(',');
            if (parts.Length != 8) return look;
            var n = new int[8];
            for (int i = 0; i < 8; i++)
                if (!int.TryParse(parts[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out n[i]))
                    return look;
            look.female = n[0] == 1;
            look.skin = n[1];
            look.eyes = n[2];
            look.hair = n[3];
            look.beard = n[4];
            look.cloth = n[5];
            look.head = n[6];
            look.outer = n[7];
            look.Clamp();
            return look;
        }

        /// <summary>Any look; <paramref name="female"/> null picks man or woman too.</summary>
        public static CharacterAppearance Random(System.Random rng, bool? female)
        {
            return new CharacterAppearance
            {
                female = female ?? rng.Next(2) == 1,
                skin = rng.Next(SkinNames.Length),
                eyes = rng.Next(EyeNames.Length),
                hair = rng.Next(HairNames.Length),
                beard = rng.Next(BeardNames.Length),
                cloth = rng.Next(ClothNames.Length),
                head = rng.Next(HeadNames.Length),
                outer = rng.Next(OuterNames.Length),
            };
        }

        public static string RandomName(bool female, System.Random rng)
        {
            string[] names = female ? WomenNames : MenNames;
            return names[rng.Next(names.Length)];
        }
    }
}
