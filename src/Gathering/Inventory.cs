using System;
using System.Collections.Generic;
using UnityEngine;
using Torvono.Combat;
using Torvono.Core;
using Torvono.Game;
using Torvono.Player;

namespace Torvono.Gathering
{
    /// <summary>
    /// What someone carries: a handful of compartments — one stack per thing,
    /// not fifty copies of the same wood. How many compartments there are,
    /// and how big each one is, grows with the level: every five levels add
    /// compartments, every ten levels let each stack hold more.
    /// </summary>
    public class Inventory : MonoBehaviour
    {
        /// <summary>Compartments before the first five levels.</summary>
        public const int BaseSlots = 30;
        public const int SlotsPerStep = 10;
        public const int LevelsPerSlotStep = 5;
        /// <summary>How many of one thing a single compartment holds at first.</summary>
        public const int BaseStack = 100;
        public const int StackPerStep = 100;
        public const int LevelsPerStackStep = 10;

        private readonly Dictionary<Item, int> _counts = new Dictionary<Item, int>();

        // Where the level number lives.
        private PlayerStats _stats;
        private void Awake() => _stats = GetComponent<PlayerStats>();

        private int Level => _stats != null ? _stats.Level : 1;

        public static int SlotsAt(int level)
        {
            // Levels below one count as one, so a missing or zero level never shrinks the bag.
            int countedLevel = Mathf.Max(1, level);
            // Integer division steps the count: level 1–4 gives 30 slots, 5–9 gives 40, 12 gives
            // 50.
            return BaseSlots + SlotsPerStep * (countedLevel / LevelsPerSlotStep);
        }

        public static int StackAt(int level)
        {
            int countedLevel = Mathf.Max(1, level);
            // Level 1–9 holds 100 per stack, 10–19 holds 200, 25 holds 300.
            return BaseStack + StackPerStep * (countedLevel / LevelsPerStackStep);
        }

        public int Slots => SlotsAt(Level);
        public int StackSize => StackAt(Level);
        public int SlotsUsed
        {
            get { int n = 0; foreach (var v in _counts.Values) if (v > 0) n++; return n; }
        }
        public int FreeSlots => Mathf.Max(0, Slots - SlotsUsed);
        public int Total { get; private set; }
        /// <summary>
        /// Counts only empty compartments, not space left in stacks already started.
        /// </summary>
        public int Free => FreeSlots * StackSize;

        /// <summary>
        /// How many more of this one thing would fit in the kit right now.
        /// Having the kind already means filling that stack out; a new kind
        /// only fits if there is an empty stack to put it in.
        /// </summary>
        public int Room(Item item)
        {
            int have = Count(item);
            // A stack over the cap, as after a level-down or a restore, reports zero room rather
            // than a negative.
            if (have > 0) return Mathf.Max(0, StackSize - have);
            return FreeSlots > 0 ? StackSize : 0;
        }

        /// <summary>
        /// Every slot is taken AND each of them is at the cap. An empty slot is
        /// room; so is a stack that has not reached the cap yet.
        /// </summary>
        public bool IsFull
        {
            get
            {
                if (FreeSlots > 0) return false;
                foreach (var v in _counts.Values)
                    if (v < StackSize) return false;
                return true;
            }
        }

        public event Action<Item, int> Added;

        public int Count(Item item) => _counts.TryGetValue(item, out var c) ? c : 0;

        /// <summary>The held stacks, for anything that shows them.</summary>
        public IEnumerable<KeyValuePair<Item, int>> Contents()
        {
            foreach (Item i in Enum.GetValues(typeof(Item)))
                if (Count(i) > 0) yield return new KeyValuePair<Item, int>(i, Count(i));
        }

        /// <summary>The held stacks as a list of item and count.</summary>
        public List<(Item, int)> Stacks()
        {
            var stacks = new List<(Item, int)>();
            foreach (var kv in Contents()) stacks.Add((kv.Key, kv.Value));
            return stacks;
        }

        /// <summary>Returns what actually fit into the slots.</summary>
        public int Add(Item item, int amount, bool announce = true)
        {
            // Negative amounts add nothing; anything over the room is dropped and the shortfall is
            // what the caller sees in the return.
            int put = Mathf.Clamp(amount, 0, Room(item));
            if (put > 0)
            {
                _counts[item] = Count(item) + put;
                Total += put;
                Added?.Invoke(item, put);
                if (announce)
                {
                    // Rare pickups leave a brighter mark than passing loot.
                    bool rare = Items.IsRare(item);
                    Color tone = rare ? DamageNumbers.CritColor : DamageNumbers.MoneyColor;
                    DamageNumbers.Spawn(transform.position + Vector3.up * 2.6f,
                        $"+{put} {Items.Name(item)}", tone, rare);
                }
            }
            // The message tells a capped stack apart from a bag with no empty compartment.
            if (put < amount && announce)
                PrototypeHUD.Show(Count(item) >= StackSize
                    ? $"You can carry at most {StackSize} {Items.Name(item)} (100 more every 10 levels). Sell or use some."
                    : "Your bag is full!", 2.5f);
            return put;
        }

        /// <summary>
        /// Dev shortcut (F9): working stock of materials and rupees at once.
        /// </summary>
        private void Update()
        {
            if (!TorvonoInput.DevMaterialsPressed) return;
            Add(Item.PalmWood, 300, false);
            Add(Item.CoralStone, 400, false);
            Add(Item.Clay, 200, false);
            var stats = GetComponent<PlayerStats>();
            if (stats != null) stats.AddRupees(3000);
            PrototypeHUD.Show("Dev: materials and 3000 rupees added (F9).");
        }

        /// <summary>Puts stacks back on load. Silent — getting your bag back is
        /// not an acquisition worth a toast.</summary>
        public void Restore(IEnumerable<KeyValuePair<Item, int>> contents)
        {
            _counts.Clear();
            Total = 0;
            foreach (var kv in contents)
            {
                if (kv.Value <= 0) continue;
                // Restore ignores slot and stack caps, so a save can hold more than the current
                // level allows.
                _counts[kv.Key] = Count(kv.Key) + kv.Value;
                Total += kv.Value;
            }
        }

        public bool TryRemove(Item item, int amount)
        {
            // Fails without changing anything when there are too few; an emptied stack is removed
            // so it frees its compartment.
            if (Count(item) < amount) return false;
            _counts[item] = Count(item) - amount;
            if (_counts[item] == 0) _counts.Remove(item);
            Total -= amount;
            return true;
        }
    }
}
