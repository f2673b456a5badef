using System;
using Torvono.Core;
using Torvono.Game;
using Torvono.Gathering;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;
namespace Torvono.Farm {
/// <summary>
/// Animals that can be kept on a farm.
/// </summary>
public enum AnimalKind { Sheep, Goat, Camel, Chicken }
}
