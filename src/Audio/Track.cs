/*
 * Names the three music tracks, town, outside and boss, as an enum.
 */
using Torvono.Core;
using Torvono.Game;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;
namespace Torvono.Audio {
public enum Track { Town, Outside, Boss }
}
