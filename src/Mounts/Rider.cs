using UnityEngine;
using Torvono.Core;
using Torvono.Player;
using Torvono.Combat;

namespace Torvono.Mounts
{
    /// <summary>
    /// Mounting is level-gated and earned: from level 10 you may collect a
    /// free filly at any stable; other mounts are bought with rupees, within
    /// what your level allows.
    ///
    /// A mount you own appears under the player, its rider lifts into the
    /// saddle, and the controller's MountSpeed takes over locomotion. In the
    /// water or when you die you are back on your own feet.
    /// </summary>
    [RequireComponent(typeof(ThirdPersonController))]
    public class Rider : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so the last Rider to wake is the one other code reaches.
        /// </summary>
        public static Rider Instance { get; private set; }

        /// <summary>
        /// Indexed in step with Horses.All: entry i is the model shown for Horses.All[i].
        /// </summary>
        [Tooltip("One saddled horse per entry of Horses.All, under the player (built by the scene builder).")]
        public GameObject[] horseModels;

        [Tooltip("The rider's visible model, lifted into the saddle while riding.")]
        public Transform model;

        ThirdPersonController _controller;
        PlayerStats _stats;
        Health _health;
        HumanoidRig _rig;
        Vector3 _modelRest;
        /// <summary>
        /// Set of ids, so acquiring the same horse twice stores it once.
        /// </summary>
        readonly System.Collections.Generic.HashSet<string> _owned = new System.Collections.Generic.HashSet<string>();
        /// <summary>
        /// One entry per crate, holding the town name; the same town may appear many times.
        /// </summary>
        readonly System.Collections.Generic.List<string> _cargo = new System.Collections.Generic.List<string>();

        public string Active { get; private set; }
        public bool IsMounted { get; private set; }
        public bool Owns(string id) => _owned.Contains(id);

        /// <summary>
        /// Null when no ride is chosen or the id is not in Horses.All.
        /// </summary>
        public Horse? Current =>
            Horses.IndexOf(Active) < 0 ? null : (Horse?)Horses.All[Horses.IndexOf(Active)];

        void Awake()
        {
            Instance = this;
            _controller = GetComponent<ThirdPersonController>();
            _stats = GetComponent<PlayerStats>();
            _health = GetComponent<Health>();
            _rig = GetComponentInChildren<HumanoidRig>();
            // Captured before any mount lifts the model, so Dismount can return it to this exact
            // spot.
            if (model != null) _modelRest = model.localPosition;
            // Starts with every horse hidden, since nobody begins mounted.
            ShowHorse(-1);
        }

        void Update()
        {
            if (TorvonoInput.MountPressed)
            {
                // One press toggles; Mount may refuse and leave you on foot.
                if (IsMounted) Dismount(); else Mount();
            }
            // Water or death sends you back to your own two feet.
            if (IsMounted && (_controller.IsSwimming || (_health != null && _health.IsDead))) Dismount();
        }

        public bool Mount()
        {
            if (IsMounted) return true;
            var horse = Current;
            if (horse == null)
            {
                // Without PlayerStats the player counts as level 1, so the no-mount message points
                // to level 10.
                var lvl = _stats != null ? _stats.Level : 1;
                Torvono.Game.PrototypeHUD.Show(lvl >= Horses.FreeLevel
                        ? "You have no mount yet. Collect your free filly at any stable."
                        : $"Horses come at level {Horses.FreeLevel}: then collect a free filly at any stable.",
                    3f);
                return false;
            }
            // The same checks Update uses to force a dismount, so you cannot mount only to be
            // thrown off next frame.
            if (_controller.IsSwimming) { Torvono.Game.PrototypeHUD.Show("You can't ride in the water.", 1.5f); return false; }
            if (_health != null && _health.IsDead) return false;

            IsMounted = true;
            _controller.MountSpeed = horse.Value.Speed;
            // Seat is an offset from the rest position, not an absolute height, so repeated mounts
            // never stack.
            if (model != null) model.localPosition = _modelRest + Vector3.up * horse.Value.Seat;
            if (_rig != null) _rig.riding = true;
            ShowHorse(Horses.IndexOf(Active));
            return true;
        }

        public void Dismount()
        {
            if (!IsMounted) return;
            IsMounted = false;
            _controller.MountSpeed = 0f;
            if (model != null) model.localPosition = _modelRest;
            if (_rig != null) _rig.riding = false;
            ShowHorse(-1);
        }

        /// <summary>-1 hides them all; each horse's "Cargo" rack shows while the
        /// saddlebags hold crates.</summary>
        void ShowHorse(int index)
        {
            if (horseModels == null) return;
            for (int i = 0; i < horseModels.Length; i++)
            {
                if (horseModels[i] == null) continue;
                horseModels[i].SetActive(i == index);
                var rack = horseModels[i].transform.Find("Cargo");
                // The rack follows the cargo on every horse, hidden or shown, so the next horse
                // shown is already right.
                if (rack != null) rack.gameObject.SetActive(_cargo.Count > 0);
            }
        }

        // ---- trading cargo: crates named by the town they were bought in ----

        public System.Collections.Generic.IReadOnlyList<string> Cargo => _cargo;

        /// <summary>Crates the ACTIVE horse carries (0 when none is chosen).</summary>
        public int Capacity => Current?.Capacity ?? 0;
        /// <summary>
        /// Clamped at zero because restored cargo may exceed a lighter horse's capacity.
        /// </summary>
        public int CargoRoom => Mathf.Max(0, Capacity - _cargo.Count);
        public int CountFrom(string town) => _cargo.FindAll(t => t == town).Count;

        public bool Load(string town)
        {
            // With no ride chosen Capacity is 0, so nothing can be loaded.
            if (CargoRoom <= 0) return false;
            _cargo.Add(town);
            // Refreshes the cargo rack; while on foot the horses stay hidden.
            ShowHorse(IsMounted ? Horses.IndexOf(Active) : -1);
            return true;
        }

        public bool Unload(string town)
        {
            // Removes a single crate from that town, not all of them.
            if (!_cargo.Remove(town)) return false;
            ShowHorse(IsMounted ? Horses.IndexOf(Active) : -1);
            return true;
        }

        /// <summary>Why the stable will not hand this horse over ("Needs level
        /// 15", "Not enough rupees"), or null when you may take it.</summary>
        public string Blocker(Horse horse)
        {
            // An owned horse is never blocked, whatever the level or purse.
            if (Owns(horse.Id)) return null;
            var lvl = _stats != null ? _stats.Level : 1;
            if (lvl < horse.MinLevel) return $"Needs level {horse.MinLevel}";
            // With no PlayerStats a paid horse is always blocked.
            if (!horse.Free && (_stats == null || _stats.Rupees < horse.Price)) return "Not enough rupees";
            return null;
        }

        /// <summary>Takes the horse when you own it or may have it (free, or bought
        /// with rupees), makes it your ride and unlocks its achievement.
        /// Returns false when you may not take it.</summary>
        public bool Acquire(string id)
        {
            var index = Horses.IndexOf(id);
            if (index < 0) return false;
            var horse = Horses.All[index];
            // Owned horses cost nothing again and unlock no achievement a second time.
            if (Owns(id)) { Choose(id); return true; }

            string blocked = Blocker(horse);
            if (blocked != null) { Torvono.Game.PrototypeHUD.Show($"{blocked}.", 2f); return false; }
            // Blocker already checked the rupees; TrySpend is the actual charge and can still
            // refuse.
            if (!horse.Free && !_stats.TrySpend(horse.Price)) return false;

            // Ownership is added only after payment succeeds.
            _owned.Add(id);
            Choose(id);
            if (horse.IsCamel)
                Torvono.Game.Achievements.Unlock($"horse:{id}", horse.Free ? "A Camel for the Caravan" : $"Caravan of the {horse.Name}",
                    horse.Free ? "جملك الأول" : $"قافلة {horse.Arabic}", horse.Free ? 10 : 15);
            else
                Torvono.Game.Achievements.Unlock($"horse:{id}", horse.Free ? "A Horse of Your Own" : $"Rider of the {horse.Name}",
                    horse.Free ? "حصانك الأول" : $"فارس {horse.Arabic}", horse.Free ? 10 : 15);
            // Choose may refuse it for the crates carried; its warning then stays on screen.
            if (Active == id) Torvono.Game.PrototypeHUD.Show($"{horse.Name} is yours! Press X to ride.", 3f);
            return true;
        }

        /// <summary>Make an owned horse your ride, remounting if you were riding.</summary>
        public void Choose(string id)
        {
            // Unowned ids are ignored silently; Acquire is the path that grants ownership.
            if (!Owns(id)) return;
            // A lighter saddle may not suit the baggage:
            // say so before you put it on rather than silently dropping crates.
            var index = Horses.IndexOf(id);
            // Checks the new horse against the current crates, e.g. 5 crates onto a capacity of 3
            // is refused and nothing changes.
            if (_cargo.Count > Horses.All[index].Capacity)
            {
                Torvono.Game.PrototypeHUD.Show($"{Horses.All[index].Name} can't carry your {_cargo.Count} crates (only {Horses.All[index].Capacity}). Sell some first.", 3f);
                return;
            }
            bool wasMounted = IsMounted;
            // Dismount and remount so speed, seat and model come from the new horse.
            if (wasMounted) Dismount();
            Active = id;
            if (wasMounted) Mount();
        }

        /// <summary>Owned horse ids.</summary>
        public System.Collections.Generic.List<string> Owned => new System.Collections.Generic.List<string>(_owned);

        /// <summary>Crates in the saddlebags, by the town each was bought in.</summary>
        public System.Collections.Generic.List<string> CargoList => new System.Collections.Generic.List<string>(_cargo);

        /// <summary>Reinflate from a save. Cargo defaults to empty.</summary>
        public void Restore(System.Collections.Generic.IEnumerable<string> owned, string active,
            System.Collections.Generic.IEnumerable<string> cargo = null)
        {
            // Runs first so no speed, seat or model from the old ride outlives the load.
            Dismount();
            _cargo.Clear();
            // Cargo is taken as saved, even beyond the capacity of the restored ride.
            if (cargo != null) _cargo.AddRange(cargo);
            _owned.Clear();
            if (owned != null) foreach (var id in owned)
                if (Horses.IndexOf(id) >= 0) _owned.Add(id);
            Active = active != null && _owned.Contains(active) ? active : null;
            // No ride chosen: the first owned horse stands in.
            if (Active == null) foreach (var id in _owned) { Active = id; break; }
        }
    }
}
