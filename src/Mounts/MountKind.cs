/*
 * Enumerates the two mount kinds that can be ridden, horse and camel.
 */
using Torvono.Combat;
using Torvono.Core;
using Torvono.Game;
using Torvono.Player;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;
namespace Torvono.Mounts {
public enum MountKind { Horse, Camel }
}
