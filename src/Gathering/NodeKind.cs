/*
 * Enumerates the kinds of gatherable resource nodes, with trees first and then ground sources.
 */
using Torvono.Core;
using Torvono.Game;
using Unity.Netcode;
using UnityEngine;
namespace Torvono.Gathering {
public enum NodeKind {
    Palm, Sidr,
    CoralRock, ClayPit, SaltPile, PearlBed, Arfaj,
}
}
