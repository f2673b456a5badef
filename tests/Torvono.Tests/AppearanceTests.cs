// The character creator's data: the look, its text for the save and the network, and the model
// it dresses.
using System.Linq;
using System.Text;
using Torvono.Player;
using UnityEngine;
using Xunit;

namespace Torvono.Tests
{
    public class AppearanceTests : GameTest
    {
        /// <summary>
        /// Packs the eight choices into a value tuple, so Assert.Equal compares two looks field by
        /// field and a failure prints all eight.
        /// </summary>
        static (bool, int, int, int, int, int, int, int) Fields(CharacterAppearance a) =>
            (a.female, a.skin, a.eyes, a.hair, a.beard, a.cloth, a.head, a.outer);

        /// <summary>
        /// Each index must lie from 0 to its names list's length minus 1, the same range Wrap and
        /// Clamp keep.
        /// </summary>
        static void AssertInLists(CharacterAppearance a)
        {
            Assert.InRange(a.skin, 0, CharacterAppearance.SkinNames.Length - 1);
            Assert.InRange(a.eyes, 0, CharacterAppearance.EyeNames.Length - 1);
            Assert.InRange(a.hair, 0, CharacterAppearance.HairNames.Length - 1);
            Assert.InRange(a.beard, 0, CharacterAppearance.BeardNames.Length - 1);
            Assert.InRange(a.cloth, 0, CharacterAppearance.ClothNames.Length - 1);
            Assert.InRange(a.head, 0, CharacterAppearance.HeadNames.Length - 1);
            Assert.InRange(a.outer, 0, CharacterAppearance.OuterNames.Length - 1);
        }

        [Fact]
        public void EncodedLookFitsTheNetworkStringAndComesBackWhole()
        {
            // Each field is set to the last index of its list, the values Clamp gives for -1
            // below. The encoded text is therefore checked with the largest number every field can
            // hold.
            var widest = new CharacterAppearance
            {
                female = true, skin = 5, eyes = 4, hair = 3, beard = 4, cloth = 7, head = 4, outer = 5,
            };
            // A fixed seed makes the 20 random looks the same on every run, so a failure can be
            // repeated.
            var rng = new System.Random(3);
            // The looks checked are the widest one, the default one and 20 random ones with no
            // gender asked, so both genders occur.
            foreach (var look in new[] { widest, new CharacterAppearance() }.Concat(Enumerable.Range(0, 20).Select(_ => CharacterAppearance.Random(rng, null))))
            {
                string text = look.Encode();
                // A FixedString64Bytes holds 61 bytes.
                Assert.True(Encoding.UTF8.GetByteCount(text) <= 61, text);
                // Decoding the encoded text must give back every field unchanged, gender included.
                Assert.Equal(Fields(look), Fields(CharacterAppearance.Decode(text)));
            }
        }

        [Fact]
        public void EmptyOrDamagedTextGivesAValidLook()
        {
            Assert.Equal(Fields(new CharacterAppearance()), Fields(CharacterAppearance.Decode("")));
            // A text with too few fields gives all zeros and false, not a partly filled look.
            Assert.Equal((false, 0, 0, 0, 0, 0, 0, 0), Fields(CharacterAppearance.Decode("1,2,3")));
            // A single field that is not a number rejects the whole text, and the fields that did
            // parse are dropped too.
            Assert.Equal((false, 0, 0, 0, 0, 0, 0, 0), Fields(CharacterAppearance.Decode("1,2,x,1,1,1,1,1")));
            // Out-of-range numbers wrap back into their lists.
            Assert.Equal((true, 5, 0, 1, 4, 0, 4, 1), Fields(CharacterAppearance.Decode("1,-1,5,5,-1,8,-1,7")));
        }

        [Fact]
        public void ClampAndWrapKeepEveryChoiceInItsList()
        {
            // Wrap takes the value modulo the count into 0 to count minus 1. For example, -11 plus
            // 12 gives 1 in the third check.
            Assert.Equal(5, CharacterAppearance.Wrap(-1, 6));
            Assert.Equal(0, CharacterAppearance.Wrap(6, 6));
            Assert.Equal(1, CharacterAppearance.Wrap(-11, 6));
            // Every list index is set to -1 and female is left at its default of false.
            var look = new CharacterAppearance { skin = -1, eyes = -1, hair = -1, beard = -1, cloth = -1, head = -1, outer = -1 };
            look.Clamp();
            // After Clamp, each -1 has become the last index of its list. Skin 5 means 6 skins and
            // cloth 7 means 8 cloths, which matches the wraps in the damaged-text test.
            Assert.Equal((false, 5, 4, 3, 4, 7, 4, 5), Fields(look));
            // Each colour list matches its names, as the creator shows one swatch per name.
            Assert.Equal(CharacterAppearance.SkinNames.Length, CharacterAppearance.Skins.Length);
            Assert.Equal(CharacterAppearance.EyeNames.Length, CharacterAppearance.Eyes.Length);
            Assert.Equal(CharacterAppearance.ClothNames.Length, CharacterAppearance.Cloths.Length);
            Assert.Equal(CharacterAppearance.HeadNames.Length, CharacterAppearance.Heads.Length);
            Assert.Equal(CharacterAppearance.OuterNames.Length, CharacterAppearance.Outers.Length);
        }

        [Fact]
        public void RandomLookAndNameKeepTheAskedGender()
        {
            // A fixed seed keeps all 100 rounds the same on every run.
            var rng = new System.Random(11);
            int women = 0;
            for (int i = 0; i < 100; i++)
            {
                CharacterAppearance woman = CharacterAppearance.Random(rng, true), man = CharacterAppearance.Random(rng, false);
                Assert.True(woman.female);
                Assert.False(man.female);
                AssertInLists(woman);
                AssertInLists(man);
                // Looks made with no gender asked are counted as women, so the check after the
                // loop can see that both genders come up.
                if (CharacterAppearance.Random(rng, null).female) women++;
                Assert.Contains(CharacterAppearance.RandomName(true, rng), CharacterAppearance.WomenNames);
                Assert.Contains(CharacterAppearance.RandomName(false, rng), CharacterAppearance.MenNames);
            }
            // Over 100 draws, a count from 1 to 99 shows that a random gender is neither always
            // female nor always male.
            Assert.InRange(women, 1, 99);
        }

        [Fact]
        public void TheCreatorDressesThePlayersModel()
        {
            if (Fresh()) return;
            Start("-torvonoUpdateUrl", NoUpdates);
            Click("Play without an account");
            Wait(0.2f);
            Click("Woman");
            // The skin check below expects skin 1 after this single ">" click in the creator.
            Click(">");
            Click("Start your journey");

            CharacterLook look = PlayerStats.Instance.GetComponentInChildren<CharacterLook>();
            Assert.True(look.Created);
            Assert.Equal((true, 1), (look.Current.female, look.Current.skin));
            Transform model = look.transform;
            // A woman's model shows the Shayla and Abaya and hides the hair, beard, Ghutra and
            // Bisht, which are checked just below.
            foreach (string shown in new[] { "Head", "Body", "Head/Eyes", "Head/Shayla", "Abaya" })
                Assert.True(model.Find(shown).gameObject.activeSelf, shown);
            foreach (string hidden in new[] { "Head/Hair", "Head/Beard", "Head/Ghutra", "Bisht" })
                Assert.False(model.Find(hidden).gameObject.activeSelf, hidden);
            // The head takes the colour of the chosen skin, Skins[1], and the Shayla takes
            // Heads[0], as head was left at 0.
            Assert.Equal(CharacterAppearance.Skins[1], model.Find("Head").GetComponent<Renderer>().material.color);
            Assert.Equal(CharacterAppearance.Heads[0], model.Find("Head/Shayla").GetComponent<Renderer>().material.color);
        }
    }
}
