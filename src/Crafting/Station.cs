/*
 * Lists the three crafting stations, blacksmith, carpenter and cook, as an enum.
 */
using Torvono.Game;
using Unity.Netcode;
using UnityEngine;
namespace Torvono.Crafting {
public enum Station { Blacksmith, Carpenter, Cook }
}
