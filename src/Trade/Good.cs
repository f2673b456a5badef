/*
 * A trade good record holding its town, name, Arabic name, price and display color.
 */
using Torvono.Crafting;
using Torvono.Gathering;
using Torvono.Housing;
using Unity.Netcode;
using UnityEngine;
namespace Torvono.Trade {
public struct Good { public string Town, Name, Arabic; public int Price; public Color Color; }
}
