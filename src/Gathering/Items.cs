/*
 * Lookup switches that turn each Item into its English name, Arabic name, short craft-list label,
 * display tint and a rarity flag. Every switch ends in a catch-all arm, so any item not listed
 * gets the fossil text or grey. That also covers the fossil itself, which appears only in IsRare.
 * Adding an item means adding an arm to each switch, or it silently reads as a fossil.
 */
using UnityEngine;

namespace Torvono.Gathering
{
    /// <summary>Names and colours for items — kept in one place so the bank, the
    /// shop and the smith all say the same thing.</summary>
    public static class Items
    {
        /// <summary>
        /// The catch-all returns the fossil name for the fossil and for any item not given its own
        /// arm.
        /// </summary>
        public static string Name(Item item) => item switch
        {
            Item.PalmWood => "Palm wood",
            Item.SidrWood => "Sidr wood",
            Item.CoralStone => "Coral stone",
            Item.Clay => "Clay",
            Item.Salt => "Salt",
            Item.SidrHoney => "Sidr honey",
            Item.Pearl => "Pearl",
            Item.Dates => "Dates",
            Item.Shells => "Oyster shells",
            Item.Wool => "Wool",
            Item.Meat => "Meat",
            Item.Milk => "Milk",
            Item.Eggs => "Eggs",
            Item.Gold => "Gold",
            Item.Arfaj => "Arfaj",
            _ => "Sea fossil",
        };

        /// <summary>How an item is said in Arabic, for text that reads in
        /// Arabic rather than an English sentence around a Latin word.</summary>
        public static string ArabicName(Item item) => item switch
        {
            Item.PalmWood => "خشب نخل",
            Item.SidrWood => "خشب سدر",
            Item.CoralStone => "حجر فروش",
            Item.Clay => "طين",
            Item.Salt => "ملح",
            Item.SidrHoney => "عسل سدر",
            Item.Pearl => "لولوة",
            Item.Dates => "تمر",
            Item.Shells => "محار",
            Item.Wool => "صوف",
            Item.Meat => "لحم",
            Item.Milk => "حليب",
            Item.Eggs => "بيض",
            Item.Gold => "ذهب",
            Item.Arfaj => "عرفج",
            _ => "أحفورة بحرية",
        };

        /// <summary>Short names for the craft list.</summary>
        public static string Short(Item item) => item switch
        {
            Item.PalmWood => "Palm",
            Item.SidrWood => "Sidr",
            Item.CoralStone => "Coral",
            Item.Clay => "Clay",
            Item.Salt => "Salt",
            Item.SidrHoney => "Honey",
            Item.Pearl => "Pearl",
            Item.Dates => "Dates",
            Item.Shells => "Shell",
            Item.Wool => "Wool",
            Item.Meat => "Meat",
            Item.Milk => "Milk",
            Item.Eggs => "Eggs",
            Item.Gold => "Gold",
            Item.Arfaj => "Arfaj",
            _ => "Fossil",
        };

        /// <summary>
        /// Colour channels run from 0 to 1, and alpha stays at its default of 1.
        /// </summary>
        public static Color Tint(Item item) => item switch
        {
            Item.PalmWood => new Color(0.50f, 0.34f, 0.20f),
            Item.SidrWood => new Color(0.42f, 0.28f, 0.18f),
            Item.CoralStone => new Color(0.62f, 0.58f, 0.52f),
            Item.Clay => new Color(0.60f, 0.36f, 0.25f),
            Item.Salt => new Color(0.70f, 0.72f, 0.75f),
            Item.SidrHoney => new Color(0.78f, 0.55f, 0.12f),
            Item.Pearl => new Color(0.66f, 0.66f, 0.78f),
            Item.Dates => new Color(0.35f, 0.20f, 0.12f),
            Item.Shells => new Color(0.60f, 0.52f, 0.42f),
            Item.Wool => new Color(0.65f, 0.60f, 0.50f),
            Item.Meat => new Color(0.60f, 0.20f, 0.20f),
            Item.Milk => new Color(0.55f, 0.62f, 0.70f),
            Item.Eggs => new Color(0.70f, 0.62f, 0.40f),
            Item.Gold => new Color(0.95f, 0.72f, 0.15f),
            Item.Arfaj => new Color(0.55f, 0.60f, 0.25f),
            _ => new Color(0.45f, 0.45f, 0.45f),
        };

        /// <summary>
        /// Inventory.Add uses this to show a pickup's number in the brighter critical colour
        /// instead of the money colour.
        /// </summary>
        public static bool IsRare(Item item) =>
            item is Item.SidrHoney or Item.Pearl or Item.Fossil or Item.Gold;
    }
}
