/*
 * Declares gathering poses, the three player classes, and an interface that reports swing
 * progress, swing kind, chain step and whether a whirl is under way.
 */
using Torvono.Combat;
using Torvono.Core;
using Torvono.Enemies;
using Torvono.Game;
using Unity.Netcode;
using UnityEngine;
namespace Torvono.Player {
public enum GatherPose { None, Chop, Strike, Scoop, ScoopClay }
public enum PlayerClass { Diver, Nahham, Nokhatha }
public interface ICombatPose
{
    float SwingProgress { get; }
    int SwingKind { get; }
    int ChainStep { get; }
    bool IsWhirling { get; }
}
}
