/*
 * Declares combat teams, field and finisher kinds, and the position, liveness and hit members of a
 * player target.
 */
using Torvono.Audio;
using UnityEngine;
namespace Torvono.Combat {
public enum Team { Player, Enemy }
public enum FieldType { Sea, Sun }
public enum Finisher { Blast, Leap, Whirl, Projectile }
public interface IPlayerTarget {
    Vector3 Position { get; }
    bool Alive { get; }
    void Hit(float damage, GameObject source);
}
}
