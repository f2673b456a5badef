/*
 * Enumerates house sizes, with None as the first value and so the default, standing for no house.
 */
using Torvono.Game;
using Unity.Netcode;
using UnityEngine;
namespace Torvono.Housing {
public enum HouseSize {
    None,
    Small,
    Arab,
    Big,
}
}
