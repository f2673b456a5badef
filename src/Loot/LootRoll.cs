/*
 * Declares oyster rarity tiers and a loot result holding rupees, experience and item names; a
 * default LootRoll has null Items.
 */
using System.Collections.Generic;
using Torvono.Core;
using Torvono.Enemies;
using Torvono.Game;
using Unity.Netcode;
using UnityEngine;
namespace Torvono.Loot {
public enum OysterRarity { Common, Blue, Purple, Gold, Time }
public struct LootRoll {
    public int Rupees;
    public int Xp;
    public List<string> Items;
}
}
