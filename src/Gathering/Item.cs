/*
 * Enumerates the item kinds that are gathered and carried, from woods and stones to animal goods,
 * gold and arfaj.
 */
using Torvono.Core;
using Torvono.Enemies;
using Torvono.Game;
using Torvono.Mounts;
using Torvono.Player;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
namespace Torvono.Gathering {
public enum Item {
    PalmWood, SidrWood, CoralStone, Clay, Salt, SidrHoney, Pearl, Fossil, Dates, Shells,
    Wool, Meat, Milk, Eggs, Gold, Arfaj,
}
}
