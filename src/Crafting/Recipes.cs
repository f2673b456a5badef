/*
 * Defines the fixed catalogue of craftable recipes and the station labels used alongside them.
 * Each Recipe pairs a station, a list of (item, count) materials and a rupee price with a Make
 * delegate that applies the result to the object it is given. Make either equips gear through that
 * object's Equipment component or starts a timed buff through its Buffs component. For filters the
 * catalogue by station, keeping table order, and the two name methods turn a station into its
 * English or Arabic label.
 */
using System.Collections.Generic;
using Torvono.Combat;
using Torvono.Gathering;
using UnityEngine;

namespace Torvono.Crafting
{
    /// <summary>
    /// The three craft rooms at the Al-Hidd longhouse. Every weapon recipe reuses
    /// the existing Equipment methods so crafted gear behaves exactly like found gear.
    /// </summary>
    public static class Recipes
    {
        /// <summary>
        /// Every Cook recipe passes this to Buffs.Eat as the buff length. 600 seconds is the "10
        /// min" quoted in their Effect strings, which are plain text and would not follow a change
        /// here.
        /// </summary>
        private const float FoodSeconds = 600f; // ten minutes

        /// <summary>
        /// The order here is the order For returns within a station. Effect is display text only,
        /// and what a recipe really does comes from its Make delegate, so the two must be edited
        /// together. Several foods share a buff kind: both machboos recipes call FoodMachboos, and
        /// Harees and Nido Milk both call FoodHarees. Nido Milk sets no Rupees, so it takes
        /// whatever default Recipe gives that field.
        /// </summary>
        public static readonly Recipe[] All =
        {
            // -- Blacksmith: daggers (diving) --
            new Recipe {
                // Make looks up a component on the object it is given. That object must carry
                // Equipment for Blacksmith and Carpenter recipes and Buffs for Cook ones;
                // otherwise Unity's GetComponent returns null and the call throws. Weapon bonuses
                // are fractions, so 0.10f means +10% damage, while armor values such as 20f are
                // flat max health.
                Name = "Iron Dagger", ArabicName = "خنجر حديد", Effect = "Diver +10% damage",
                Station = Station.Blacksmith,
                Materials = new[] { (Item.PalmWood, 10) }, Rupees = 100,
                Make = p => p.GetComponent<Equipment>().EquipDagger("Iron Dagger", 0.10f) },
            new Recipe {
                Name = "Steel Dagger", ArabicName = "خنجر فولاذ", Effect = "Diver +20% damage",
                Station = Station.Blacksmith,
                Materials = new[] { (Item.SidrWood, 10), (Item.CoralStone, 5) }, Rupees = 250,
                Make = p => p.GetComponent<Equipment>().EquipDagger("Steel Dagger", 0.20f) },
            new Recipe {
                Name = "Pearl-hilt Khanjar", ArabicName = "خنجر مقبضه لولو", Effect = "Diver +30% damage",
                Station = Station.Blacksmith,
                Materials = new[] { (Item.SidrWood, 15), (Item.Pearl, 1) }, Rupees = 500,
                Make = p => p.GetComponent<Equipment>().EquipDagger("Pearl-hilt Khanjar", 0.30f) },
            // -- Blacksmith: anchors (nokhatha) --
            new Recipe {
                Name = "Iron Anchor", ArabicName = "أنجر حديد", Effect = "Nokhatha +10% damage",
                Station = Station.Blacksmith,
                Materials = new[] { (Item.PalmWood, 10), (Item.CoralStone, 10) }, Rupees = 120,
                Make = p => p.GetComponent<Equipment>().EquipAnchor("Iron Anchor", 0.10f) },
            new Recipe {
                Name = "Bronze Anchor", ArabicName = "أنجر صفر", Effect = "Nokhatha +20% damage",
                Station = Station.Blacksmith,
                Materials = new[] { (Item.SidrWood, 10), (Item.CoralStone, 20) }, Rupees = 280,
                Make = p => p.GetComponent<Equipment>().EquipAnchor("Bronze Anchor", 0.20f) },
            new Recipe {
                Name = "Pearl-crowned Anchor", ArabicName = "أنجر النوخذة", Effect = "Nokhatha +30% damage",
                Station = Station.Blacksmith,
                Materials = new[] { (Item.SidrWood, 15), (Item.CoralStone, 30), (Item.Pearl, 1) }, Rupees = 550,
                Make = p => p.GetComponent<Equipment>().EquipAnchor("Pearl-crowned Anchor", 0.30f) },
            // -- Blacksmith: vests (armor) --
            new Recipe {
                Name = "Coral-plated Vest", ArabicName = "صدرية فروش", Effect = "+20 max health",
                Station = Station.Blacksmith,
                Materials = new[] { (Item.CoralStone, 30), (Item.Clay, 10) }, Rupees = 150,
                Make = p => p.GetComponent<Equipment>().EquipArmor("Coral-plated Vest", 20f) },
            new Recipe {
                Name = "Pearl-diver's Mail", ArabicName = "درع الغواصين", Effect = "+40 max health",
                Station = Station.Blacksmith,
                Materials = new[] { (Item.CoralStone, 60), (Item.Clay, 20), (Item.Pearl, 1) }, Rupees = 400,
                Make = p => p.GetComponent<Equipment>().EquipArmor("Pearl-diver's Mail", 40f) },

            // -- Carpenter: drums (nahham) --
            new Recipe {
                Name = "Palm Drum", ArabicName = "طبل نخل", Effect = "Nahham +10% damage",
                Station = Station.Carpenter,
                Materials = new[] { (Item.PalmWood, 20) }, Rupees = 50,
                Make = p => p.GetComponent<Equipment>().EquipDrum("Palm Drum", 0.10f) },
            new Recipe {
                Name = "Sidr Drum", ArabicName = "طبل سدر", Effect = "Nahham +20% damage",
                Station = Station.Carpenter,
                Materials = new[] { (Item.SidrWood, 20), (Item.Salt, 5) }, Rupees = 200,
                Make = p => p.GetComponent<Equipment>().EquipDrum("Sidr Drum", 0.20f) },
            new Recipe {
                Name = "Shell Drum", ArabicName = "طبل الصدف", Effect = "Nahham +30% damage",
                Station = Station.Carpenter,
                Materials = new[] { (Item.SidrWood, 25), (Item.Fossil, 1) }, Rupees = 450,
                Make = p => p.GetComponent<Equipment>().EquipDrum("Shell Drum", 0.30f) },

            // -- Cook: food (timed buffs) --
            new Recipe {
                Name = "Meat Machboos", ArabicName = "مجبوس لحم", Effect = "+15% damage, 10 min",
                Station = Station.Cook,
                Materials = new[] { (Item.Salt, 2) }, Rupees = 60,
                Make = p => p.GetComponent<Buffs>().Eat(Buffs.Kind.FoodMachboos, FoodSeconds) },
            new Recipe {
                Name = "Harees", ArabicName = "هريس", Effect = "+3 health per second, 10 min",
                Station = Station.Cook,
                Materials = new[] { (Item.Salt, 3) }, Rupees = 40,
                Make = p => p.GetComponent<Buffs>().Eat(Buffs.Kind.FoodHarees, FoodSeconds) },
            new Recipe {
                Name = "Gaimat", ArabicName = "قيمات", Effect = "+15% speed, 10 min",
                Station = Station.Cook,
                Materials = new[] { (Item.SidrHoney, 1) }, Rupees = 20,
                Make = p => p.GetComponent<Buffs>().Eat(Buffs.Kind.FoodLuqaimat, FoodSeconds) },
            // live off your own farm instead of the shops
            new Recipe {
                Name = "Chicken Machboos", ArabicName = "مجبوس دياي", Effect = "+15% damage, 10 min (from your farm)",
                Station = Station.Cook,
                Materials = new[] { (Item.Meat, 2), (Item.Salt, 1) }, Rupees = 10,
                Make = p => p.GetComponent<Buffs>().Eat(Buffs.Kind.FoodMachboos, FoodSeconds) },
            new Recipe {
                Name = "Nido Milk", ArabicName = "حليب نيدو", Effect = "+3 health per second, 10 min",
                Station = Station.Cook,
                Materials = new[] { (Item.Milk, 2), (Item.Dates, 2) },
                Make = p => p.GetComponent<Buffs>().Eat(Buffs.Kind.FoodHarees, FoodSeconds) },
            new Recipe {
                Name = "Gahwa & Dates", ArabicName = "قهوة وتمر", Effect = "+15% XP, 10 min",
                Station = Station.Cook,
                Materials = new[] { (Item.Dates, 5) }, Rupees = 10,
                Make = p => p.GetComponent<Buffs>().Eat(Buffs.Kind.FoodGahwa, FoodSeconds) },
        };

        /// <summary>
        /// Scans All linearly and builds a fresh list on each call, so callers may change the list
        /// without touching the catalogue. A station with no recipes yields an empty list, not
        /// null.
        /// </summary>
        public static List<Recipe> For(Station station)
        {
            var list = new List<Recipe>();
            foreach (var r in All) if (r.Station == station) list.Add(r);
            return list;
        }

        /// <summary>
        /// The default arm covers Cook and any other Station value, so a station added to the enum
        /// would be labelled Cook until it gets its own arm here.
        /// </summary>
        public static string StationName(Station s) => s switch
        {
            Station.Blacksmith => "Blacksmith",
            Station.Carpenter => "Carpenter (Qallaf)",
            _ => "Cook",
        };

        /// <summary>
        /// Mirrors StationName arm for arm, including the fallback to the cook's label for every
        /// value other than Blacksmith and Carpenter.
        /// </summary>
        public static string StationArabicName(Station s) => s switch
        {
            Station.Blacksmith => "الحداد",
            Station.Carpenter => "القلاف",
            _ => "الطباخ",
        };
    }
}
