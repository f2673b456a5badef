namespace Torvono.Mounts
{
    using System;
    using UnityEngine;

    /// <summary>
    /// The mounts. Two families, because a camel and a horse aren't variations on each other:
    /// the horses are the fast ones, and the camels carry more.
    ///
    /// Prices and speeds move together, so they stay in code, ranked in order of both columns.
    /// </summary>
    public static class Horses
    {
        /// <summary>The level the first, free horse asks for.</summary>
        public const int FreeLevel = 10;

        /// <summary>The level every bought horse asks for.</summary>
        public const int BuyLevel = 30;

        /// <summary>The camels open up first.</summary>
        public const int CamelLevel = 25;

        /// <summary>How much every horse carries.</summary>
        public const int HorseCapacity = 5;

        /// <summary>
        /// Lookups go by index and by Id, so Ids must stay unique. Keep each family's order slowest
        /// first.
        /// </summary>
        public static readonly Horse[] All =
        {
            // ---- the horses, slowest to fastest ----
            new Horse { Id = "mahra",    Name = "Desert Filly", Arabic = "مهرة",    Speed = 10f,   Price = 0,     MinLevel = FreeLevel, Capacity = HorseCapacity, Coat = new Color(0.62f, 0.4f, 0.24f) },

            new Horse { Id = "kuhaylan", Name = "Kuhaylan", Arabic = "كحيلان", Speed = 11.5f,
                Price = 8000, MinLevel = BuyLevel, Capacity = HorseCapacity, Coat = new Color(0.36f, 0.2f, 0.12f) },

            new Horse { Id = "saqlawi",  Name = "Saqlawi",      Arabic = "صقلاوي",   Speed = 13f,   Price = 15000, MinLevel = BuyLevel, Capacity = HorseCapacity, Coat = new Color(0.78f, 0.76f, 0.72f) },
            new Horse { Id = "hamdani",  Name = "Hamdani",      Arabic = "حمداني",   Speed = 14.5f, Price = 25000, MinLevel = BuyLevel, Capacity = HorseCapacity, Coat = new Color(0.1f, 0.09f, 0.09f) },
            new Horse { Id = "obayan",   Name = "Obayan",       Arabic = "عبيان",     Speed = 16f,   Price = 40000, MinLevel = BuyLevel, Capacity = HorseCapacity, Coat = new Color(0.78f, 0.52f, 0.22f) },
            new Horse { Id = "hadban",   Name = "Hadban",       Arabic = "هدبان",     Speed = 18f,   Price = 60000, MinLevel = BuyLevel, Capacity = HorseCapacity, Coat = new Color(0.92f, 0.9f, 0.86f) },

            // ---- the camels: slower, but they carry more ----
            new Horse { Id = "qaood", Kind = MountKind.Camel, Name = "Young Camel",  Arabic = "قعود", Speed = 5f,  Price = 0,     MinLevel = CamelLevel, Capacity = 7,  Coat = new Color(0.76f, 0.6f, 0.4f) },
            new Horse { Id = "shaela", Kind = MountKind.Camel, Name = "Shaela", Arabic = "شعلاء", Speed = 8f,
                Price = 10000, MinLevel = CamelLevel, Capacity = 10, Coat = new Color(0.66f, 0.36f, 0.2f) },
            new Horse { Id = "safra", Kind = MountKind.Camel, Name = "Safra",   Arabic = "صفراء", Speed = 10f, Price = 18000, MinLevel = CamelLevel, Capacity = 15, Coat = new Color(0.86f, 0.7f, 0.38f) },
            new Horse { Id = "majaheem",  Kind = MountKind.Camel, Name = "Majaheem",  Arabic = "مجاهيم",  Speed = 12f, Price = 30000, MinLevel = CamelLevel, Capacity = 20, Coat = new Color(0.16f, 0.13f, 0.12f) },
            new Horse { Id = "wadha",  Kind = MountKind.Camel, Name = "Wadha",  Arabic = "وضحاء",  Speed = 15f, Price = 50000, MinLevel = CamelLevel, Capacity = 25, Coat = new Color(0.93f, 0.9f, 0.84f) },
        };

        /// <summary>
        /// Returns -1 for an unknown id, so callers must check before indexing.
        /// </summary>
        public static int IndexOf(string id) => Array.FindIndex(All, h => h.Id == id);
    }

    public struct Horse
    {
        public string Id;
        public string Name;
        public string Arabic;
        public MountKind Kind;
        public float Speed;
        public int Price;
        public int MinLevel;
        public int Capacity;
        public Color Coat;

        /// <summary>Costs nothing to own.</summary>
        public bool Free => Price == 0;
        public bool IsCamel => Kind == MountKind.Camel;
        /// <summary>
        /// Speed in m/s times 3.6 gives km/h. For example, 12.5 becomes 45.
        /// </summary>
        public int KmH => Mathf.RoundToInt(Speed * 3.6f);

        /// <summary>How high the rider sits on this mount.</summary>
        public float Seat => IsCamel ? 1.55f : 0.8f;
    }
}
