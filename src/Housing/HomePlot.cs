/*
 * Manages one plot of land: whether the player may use it (free, leased until a date, or owned), a
 * staged house build paid for in materials and rupees, a storage chest, and a house drawn from
 * Unity primitives. Renting or buying goes through TryRent/TryBuy, StartPlan picks a Blueprint,
 * and Deliver pulls from the player's Inventory and PlayerStats until StageComplete lets
 * CompleteStage advance StageIndex and, after the last stage, set Built. After each change of
 * state, RebuildVisual regenerates everything under houseRoot and RefreshParts toggles the gate
 * boards, site, chest and rest zone. Update polls the lock state because a lease expires with no
 * call. The static All list enforces one used town plot per town. HousingMenu records which menu
 * is open and on which frame it opened or closed.
 */
using System;
using System.Collections.Generic;
using Torvono.Core;
using Torvono.Farm;
using Torvono.Gathering;
using Torvono.Game;
using Torvono.Player;
using UnityEngine;

namespace Torvono.Housing
{
    /// <summary>
    /// One plot of land - your property.  A builder (Ustad Hamad) *sells you the land* -
    /// rent it for a while, or buy it outright, for Torvono tokens - and then you can
    /// *build* any of the plans the plot allows.  You pay your rupees plus the
    /// materials the building needs, stage by stage.
    ///
    /// The house is drawn by the plot itself, one phase per finished stage: stakes,
    /// foundation, walls and rooms, then roof and gate.  The chest and the courtyard
    /// rest zone appear once a house stands.
    /// </summary>
    public class HomePlot : MonoBehaviour
    {
        /// <summary>
        /// A farm plot is never free and never becomes Instance.
        /// </summary>
        public bool isFarm;

        /// <summary>
        /// Town plots are also excluded from Instance and are checked by OnePerTown before renting
        /// or buying.
        /// </summary>
        [Tooltip("One of the 50 plots round a town: leased (one per town), never free.")]
        public bool isTownPlot;

        /// <summary>Every live plot - the town markers use this to tell a used band from a free one.</summary>
        public static readonly List<HomePlot> All = new List<HomePlot>();

        /// <summary>
        /// Shown in the HUD messages for renting, buying and building.
        /// </summary>
        [Header("Property")] public string plotName = "Your Plot";
        public string plotArabicName = "أرضك";
        public string town = "Al-Qibla";
        /// <summary>
        /// The order matters: MasterBuilder maps number key 1 to the first entry, 2 to the second,
        /// and so on.
        /// </summary>
        public HouseSize[] allowedSizes = { HouseSize.Small, HouseSize.Arab, HouseSize.Big };

        /// <summary>
        /// Each rent adds rentDays to the lease; see TryRent for how extensions stack.
        /// </summary>
        public int rentTokens = 30;
        public int rentDays = 30;
        public int buyTokens = 200;

        // when the rent ends
        public DateTime LeaseEnds { get; private set; } = DateTime.MinValue;
        /// <summary>
        /// Once true it is never cleared except by Restore, and it makes HasAccess true regardless
        /// of LeaseEnds.
        /// </summary>
        public bool IsOwned { get; private set; }

        /// <summary>Only a small house on an ordinary plot is free; farm and town
        /// plots must be rented or bought.</summary>
        public bool IsFree(HouseSize size) => !isFarm && !isTownPlot && size == HouseSize.Small;

        /// <summary>A town plot nothing has been done to.</summary>
        public bool IsUntouched => isTownPlot && !IsOwned && LeaseEnds == DateTime.MinValue && Built == HouseSize.None
            && Plan == null && Storage.Count == 0;

        /// <summary>Another town plot of yours that's in use - one per town.</summary>
        public HomePlot OtherInTown()
        {
            // Ordinary and farm plots are never limited per town.
            if (!isTownPlot) return null;
            // A plot counts as in use if it is owned, still leased, or has a house standing even
            // after its lease ran out.
            foreach (var p in All)
                if (p != this && p.isTownPlot && p.town == town && (p.HasAccess || p.Built != HouseSize.None)) return p;
            return null;
        }

        /// <summary>
        /// Returns true when renting or buying may go ahead; otherwise it names the conflicting
        /// plot in the HUD.
        /// </summary>
        private bool OnePerTown()
        {
            var other = OtherInTown();
            if (other == null) return true;
            PrototypeHUD.Show($"You already have {other.plotName} in {town} - one house per town.", 3f);
            return false;
        }

        /// <summary>
        /// LeaseEnds starts at DateTime.MinValue, so a plot never rented has no access until
        /// bought.
        /// </summary>
        public bool HasAccess => IsOwned || Clock() < LeaseEnds;

        /// <summary>Where the plot reads the date and time - the game clock unless replaced.</summary>
        public static Func<DateTime> Clock = () => GameClock.Now();

        /// <summary>
        /// Uses the built size, or Small on bare land, so an ordinary plot with a Small house stays
        /// usable with no lease, while a larger house there needs one.
        /// </summary>
        public bool CanUse => HasAccess || IsFree(Built == HouseSize.None ? HouseSize.Small : Built);

        /// <summary>
        /// Unlike CanUse, this judges the size of the plan underway, so starting an upgrade beyond
        /// Small on an ordinary plot needs access even though the existing Small house does not.
        /// </summary>
        public bool CanBuildPlan => Plan == null || HasAccess || IsFree(Plan.Size);

        /// <summary>Built, but the rent has run out: locked.</summary>
        public bool IsLocked => !CanUse && Built != HouseSize.None;

        /// <summary>
        /// Owned plots report TimeSpan.MaxValue; an expired or never-started lease reports zero
        /// rather than a negative span.
        /// </summary>
        public TimeSpan LeaseLeft => IsOwned ? TimeSpan.MaxValue
            : LeaseEnds > Clock() ? LeaseEnds - Clock() : TimeSpan.Zero;

        // ------------------------------------------------------------------
        public HouseSize Built { get; private set; }            // None = bare land
        /// <summary>
        /// Non-null only between StartPlan and completion of the plan's last stage.
        /// </summary>
        public Blueprint Plan { get; private set; }             // house underway, or null
        /// <summary>
        /// Indexes Plan.Stages; CurrentStage returns null once it reaches the stage count or when
        /// there is no plan.
        /// </summary>
        public int StageIndex { get; private set; }             // next stage to finish

        public BuildStage CurrentStage => Plan != null && StageIndex < Plan.Stages.Length
            ? Plan.Stages[StageIndex] : null;

        /// <summary>
        /// Material counts for the current stage only; it is cleared whenever a stage completes or
        /// a plan starts.
        /// </summary>
        private readonly Dictionary<Item, int> _delivered = new Dictionary<Item, int>();
        /// <summary>
        /// Item counts in the chest.
        /// </summary>
        public readonly Dictionary<Item, int> Storage = new Dictionary<Item, int>();
        public IEnumerable<KeyValuePair<Item, int>> DeliveredSoFar => _delivered;

        /// <summary>
        /// Set by whichever ordinary plot (neither farm nor town) wakes last.
        /// </summary>
        public static HomePlot Instance { get; private set; }

        // ------------------------------------------------------------------
        [Header("Materials (set by the scene builder)")]
        public Material clay, coral, wood, door, gold, lantern;

        [Header("Parts")]
        public Transform houseRoot;
        [Tooltip("Boards across the gate, shown while the rent has run out.")]
        public GameObject lockedGate;
        public ConstructionSite site;
        public StorageChest chest;
        public RestZone restZone;

        /// <summary>
        /// Rupees paid toward the current stage, reset alongside _delivered.
        /// </summary>
        private int _rupeesDelivered;
        /// <summary>
        /// The IsLocked value seen by the last RefreshParts; Update compares against it to spot
        /// expiry.
        /// </summary>
        private bool _wasLocked;

        private void Awake()
        {
            if (!isFarm && !isTownPlot) Instance = this;
            // Draws the gate, chest and rest zone for the serialized state before play starts.
            RefreshParts();
        }

        /// <summary>
        /// Registration follows enable state, so a disabled plot is ignored by OtherInTown.
        /// </summary>
        private void OnEnable()  => All.Add(this);
        private void OnDisable() => All.Remove(this);

        // ------------------------------------------------------------------
        // property management - talking to the builder
        // ------------------------------------------------------------------
        public bool TryRent(PlayerStats stats)
        {
            // Owned plots refuse quietly; the town limit shows its own message.
            if (IsOwned || !OnePerTown()) return false;
            // A null stats is treated like a failed payment and shows the price message.
            if (stats == null || !stats.TrySpendTokens(rentTokens))
            {
                PrototypeHUD.Show($"Renting costs {rentTokens} Torvono tokens. They're found in the pearl beds at sea.", 3f);
                return false;
            }
            // An active lease is extended from its end date, a lapsed one from now: with 10 days
            // left and rentDays 30, the lease runs 40 days from now.
            var from = HasAccess ? LeaseEnds : Clock();
            LeaseEnds = from.AddDays(rentDays);
            PrototypeHUD.Show($"{plotName} rented for {rentDays} days.", 3f);
            RefreshParts();
            return true;
        }

        public bool TryBuy(PlayerStats stats)
        {
            if (IsOwned || !OnePerTown()) return false;
            if (stats == null || !stats.TrySpendTokens(buyTokens))
            {
                PrototypeHUD.Show($"Owning it costs {buyTokens} Torvono tokens.", 3f);
                return false;
            }
            // LeaseEnds is left as it was; ownership overrides it in HasAccess and LeaseLeft.
            IsOwned = true;
            PrototypeHUD.Show($"{plotName} is yours forever!", 3f);
            RefreshParts();
            return true;
        }

        private bool CheckAccess()
        {
            // Judged on the built house, so it guards chest use and deliveries but not the size of
            // a planned upgrade.
            if (CanUse) return true;
            PrototypeHUD.Show($"Rent or buy {plotName} first (talk to the builder).", 3f);
            return false;
        }

        // ------------------------------------------------------------------
        public bool CanStart(HouseSize size, out string reason)
        {
            // Checks run in order and only the first failing reason is reported.
            reason = null;
            // The size must be one this plot lists.
            if (Array.IndexOf(allowedSizes, size) < 0) reason = "That can't be built here.";
            else if (Plan != null) reason = $"You're already building a {Plan.Name}.";
            else if (size <= Built) reason = "You already have a house this big.";
            // The size check compares HouseSize by its underlying value, so the new size must rank
            // above Built in the enum's order.
            return reason == null;
        }

        public bool StartPlan(HouseSize size)
        {
            // Access is checked before CanStart, so a plot without a lease reports the rent and
            // buy prices first.
            if (!HasAccess && !IsFree(size))
            {
                // The null-conditional leaves the name blank if Blueprints.Get has no blueprint
                // for the size.
                PrototypeHUD.Show($"A {Blueprints.Get(size)?.Name} needs the land rented ({rentTokens} tokens) or bought ({buyTokens}).", 3f);
                return false;
            }
            if (!CanStart(size, out var reason))
            {
                PrototypeHUD.Show(reason, 2.5f);
                return false;
            }
            Plan = Blueprints.Get(size);
            StageIndex = 0;
            // Clearing delivery progress here keeps leftovers from an earlier plan from counting
            // toward the new one.
            _delivered.Clear();
            _rupeesDelivered = 0;
            // With StageIndex 0 this draws stakes for the new footprint and keeps any existing
            // house standing.
            RebuildVisual();
            RefreshParts();
            PrototypeHUD.Show($"Ustad Hamad: \"We'll build you a {Plan.Name}!\"\nBring materials to the building site and press F.", 5f);
            return true;
        }

        /// <summary>
        /// Items never delivered count as zero.
        /// </summary>
        public int Delivered(Item item) => _delivered.TryGetValue(item, out var c) ? c : 0;
        public int RupeesDelivered => _rupeesDelivered;

        /// <summary>Hand over as much of the current stage as the player's bag
        /// holds, and their rupees.</summary>
        public int Deliver(GameObject player)
        {
            var stage = CurrentStage;
            // Without a plan there is nothing to deliver to; CheckAccess then blocks a plot whose
            // built house is locked.
            if (stage == null || !CheckAccess()) return 0;
            if (!CanBuildPlan)
            {
                PrototypeHUD.Show($"The {Plan.Name} needs {plotName} rented or bought first (talk to the builder).", 3f);
                return 0;
            }
            // Either component may be missing; a missing one simply contributes nothing.
            var bag = player.GetComponent<Inventory>();
            var stats = player.GetComponent<PlayerStats>();
            int moved = 0;

            // Each material is topped up only to what the stage still lacks.
            foreach (var (item, needed) in stage.Materials)
            {
                // Example: the stage needs 10, 4 are delivered and the bag holds 9, so take is
                // min(6, 9) = 6. With no bag, take is 0 and the short-circuit skips TryRemove.
                int take = Mathf.Min(needed - Delivered(item), bag != null ? bag.Count(item) : 0);
                // If the removal fails, the item is skipped and nothing is credited.
                if (take <= 0 || !bag.TryRemove(item, take)) continue;
                _delivered[item] = Delivered(item) + take;
                moved += take;
            }
            // Example: the stage needs 50 rupees, 20 are paid and the player holds 100, so 30 are
            // charged.
            int coin = Mathf.Min(stage.Rupees - _rupeesDelivered, stats != null ? stats.Rupees : 0);
            if (coin > 0 && stats.TrySpend(coin)) _rupeesDelivered += coin;

            // At most one stage completes per call; materials that the next stage would take stay
            // in the bag until the next press.
            if (StageComplete()) CompleteStage();
            else if (moved == 0 && coin == 0)
                PrototypeHUD.Show($"You don't have anything the {stage.Name.ToLower()} needs yet.", 2.5f);
            else
                PrototypeHUD.Show($"Delivered {moved} materials{(coin > 0 ? $" and {coin} rupees" : "")}.", 2f);
            // Counts materials only; rupees paid are not included.
            return moved;
        }

        private bool StageComplete()
        {
            var stage = CurrentStage;
            if (stage == null) return false;
            foreach (var (item, needed) in stage.Materials)
                if (Delivered(item) < needed) return false;
            // A stage is complete only when every material and the full rupee amount are in.
            return _rupeesDelivered >= stage.Rupees;
        }

        private void CompleteStage()
        {
            // The name is read before StageIndex moves on, since CurrentStage then points at the
            // next stage.
            string finished = CurrentStage.Name;
            StageIndex++;
            _delivered.Clear();
            _rupeesDelivered = 0;

            // After the last stage the plan becomes the built house.
            if (StageIndex >= Plan.Stages.Length)
            {
                Built = Plan.Size;
                // The name is captured before Plan is nulled.
                string done = Plan.Name;
                Plan = null;
                RebuildVisual();
                RefreshParts();
                PrototypeHUD.Show($"Your {done} is finished! Welcome home.\nStore materials in the mabeet chest; rest in the courtyard.", 6f);
            }
            else
            {
                RebuildVisual();
                RefreshParts();
                PrototypeHUD.Show($"{finished} finished!  Next: {CurrentStage.Name}.", 4f);
            }
        }

        // ------------------------------------------------------------------
        // shared storage
        // ------------------------------------------------------------------
        public int Stored(Item item) => Storage.TryGetValue(item, out var c) ? c : 0;

        /// <summary>Dump the whole bag into the chest; returns how many items moved.</summary>
        public int DepositAll(Inventory bag)
        {
            if (!CheckAccess()) return 0;
            int moved = 0;
            // Works on a snapshot of the bag's contents because entries are removed from the bag
            // inside the loop.
            foreach (var kv in new List<KeyValuePair<Item, int>>(bag.Contents()))
                if (bag.TryRemove(kv.Key, kv.Value))
                {
                    // Each entry moves whole or not at all, depending on TryRemove.
                    Storage[kv.Key] = Stored(kv.Key) + kv.Value;
                    moved += kv.Value;
                }
            return moved;
        }

        public int TakeAll(Inventory bag)
        {
            if (!CheckAccess()) return 0;
            int moved = 0;
            // Works on a copy of the keys because the loop writes back into Storage.
            foreach (var item in new List<Item>(Storage.Keys))
            {
                // Whatever Add reports as not added stays in the chest. A fully taken item keeps
                // its key with a count of zero until Restore drops zero entries.
                int added = bag.Add(item, Stored(item));
                Storage[item] = Stored(item) - added;
                moved += added;
            }
            return moved;
        }

        // ------------------------------------------------------------------
        // the house, drawn as primitives
        // ------------------------------------------------------------------
        private Vector3 Centre => transform.position;

        private void Update()
        {
            // Boards go up the moment the rent runs out, so the empty site reads
            // as shut rather than missing.
            if (IsLocked != _wasLocked) RefreshParts();
        }

        private void RefreshParts()
        {
            // Recorded first, so Update stops re-running this until the lock state flips again.
            _wasLocked = IsLocked;
            if (lockedGate != null)
            {
                lockedGate.SetActive(IsLocked);
                // The boards sit across the gate side (+z) at the front edge of the built
                // footprint, or of a Small footprint on bare land.
                float half = Blueprints.Get(Built == HouseSize.None ? HouseSize.Small : Built).Metres / 2f;
                lockedGate.transform.position = Centre + new Vector3(0f, 1.6f, half);
            }
            // The construction site is shown only while a plan is underway.
            if (site != null) site.gameObject.SetActive(Plan != null);
            bool hasHouse = Built != HouseSize.None;
            if (chest != null) chest.gameObject.SetActive(hasHouse);
            if (restZone != null) restZone.gameObject.SetActive(hasHouse);
            // Furniture positions scale with the house: for a footprint of 8 metres, half is 4 and
            // the chest sits at (1.4, 0.3, 0.8) from the centre.
            float hhalf = Blueprints.Get(hasHouse ? Built : HouseSize.Small).Metres / 2f;
            if (chest != null) chest.transform.position = Centre + new Vector3(hhalf * 0.35f, 0.3f, hhalf * 0.2f);
            if (restZone != null) restZone.transform.position = Centre + new Vector3(0f, 1f, hhalf * 0.25f);
        }

        public void RebuildVisual()
        {
            if (houseRoot == null) return;
            // Walks the children backwards so destroying them cannot shift the indices still to
            // visit.
            for (int i = houseRoot.childCount - 1; i >= 0; i--) Remove(houseRoot.GetChild(i).gameObject);

            // Stage zero of a plan shows stakes for the new size; from stage one on, only the new
            // plan's partial house is drawn, so an old house disappears then.
            if (Plan != null && StageIndex == 0)
            {
                // upgrading: the old roof stays on to live under all through the work
                if (Built != HouseSize.None) BuildHouse(Blueprints.Get(Built).Metres, 3);
                Stakes(Plan.Metres);
            }
            else if (Plan != null) BuildHouse(Plan.Metres, StageIndex);
            else if (Built != HouseSize.None) BuildHouse(Blueprints.Get(Built).Metres, 3);
            // else: bare land - nothing but the marker and the sign
        }

        /// <summary>Stage zero: wooden stakes and a cord at ground level.</summary>
        private void Stakes(int metres)
        {
            // Four corner stakes and four cords at 1.05 m outline a square of side metres.
            float h = metres / 2f;
            foreach (var (x, z) in new[] { (-h, -h), (h, -h), (-h, h), (h, h) })
                Block("Stake", new Vector3(x, 0.6f, z), new Vector3(0.15f, 1.2f, 0.15f), wood, false);
            Block("String N", new Vector3(0f, 1.05f, h), new Vector3(metres, 0.03f, 0.03f), gold, false);
            Block("String S", new Vector3(0f, 1.05f, -h), new Vector3(metres, 0.03f, 0.03f), gold, false);
            Block("String E", new Vector3(h, 1.05f, 0f), new Vector3(0.03f, 0.03f, metres), gold, false);
            Block("String W", new Vector3(-h, 1.05f, 0f), new Vector3(0.03f, 0.03f, metres), gold, false);
        }

        private void BuildHouse(int metres, int stagesDone)
        {
            float side = metres, half = side / 2f;
            // Houses 16 metres and wider get taller walls.
            float wallH = metres >= 16 ? 4f : 3.5f;

            // Drawing is cumulative: 0 stages gives stakes, 1 adds the foundation, 2 adds walls
            // and rooms, and 3 or more adds the roof details.
            if (stagesDone >= 1)
                Block("Foundation", new Vector3(0f, 0.15f, 0f), new Vector3(side, 0.3f, side), clay);
            else
            {
                Stakes(metres);
                return; // nothing above the ground yet
            }

            if (stagesDone < 2) return;

            float baseY = 0.3f;
            // boundary wall on three sides plus a gate with two piers
            Block("Wall S", new Vector3(0f, baseY + wallH / 2f, -half + 0.25f), new Vector3(side, wallH, 0.5f), coral);
            Block("Wall E", new Vector3(half - 0.25f, baseY + wallH / 2f, 0f), new Vector3(0.5f, wallH, side), coral);
            Block("Wall W", new Vector3(-half + 0.25f, baseY + wallH / 2f, 0f), new Vector3(0.5f, wallH, side), coral);
            // The gate side is split into two wall pieces leaving a 2.2 m gap: for side 16, each
            // piece is (16 − 2.2) / 2 = 6.9 m.
            float gateW = (side - 2.2f) / 2f;
            Block("Wall N1", new Vector3(-half + gateW / 2f, baseY + wallH / 2f, half - 0.25f), new Vector3(gateW, wallH, 0.5f), coral);
            Block("Wall N2", new Vector3(half - gateW / 2f, baseY + wallH / 2f, half - 0.25f), new Vector3(gateW, wallH, 0.5f), coral);

            // back rooms along the north wall
            float roomH = wallH - 0.3f;
            float topY = baseY + roomH / 2f;
            // Depth of the rooms: 5 m for 16, 3.5 m for 8, 6 m for any other size.
            float backDepth = metres == 16 ? 5f : metres == 8 ? 3.5f : 6f;
            // These rooms sit against the wall opposite the gate (−z), 0.5 m inside it.
            Room("Back Rooms", new Vector3(0f, topY, -half + 0.5f + backDepth / 2f), new Vector3(side - 1f, roomH, backDepth));

            if (metres >= 16)
            {
                float wingW = metres == 16 ? 4f : 5f;
                // The west wing fills the depth left after the back rooms and a courtyard
                // allowance: for 16, 16 − 1 − 5 − 4 = 6 m; for 24, 24 − 1 − 6 − 9 = 8 m.
                float wingDepth = side - 1f - backDepth - (metres == 16 ? 4f : 9f);
                Room("West Rooms", new Vector3(-half + 0.5f + wingW / 2f, topY, -half + 0.5f + backDepth + wingDepth / 2f),
                    new Vector3(wingW, roomH, wingDepth));
                // The east wing and the diwaniya appear only at exactly 24 metres.
                if (metres == 24)
                {
                    Room("East Rooms", new Vector3(half - 0.5f - wingW / 2f, topY, -half + 0.5f + backDepth + wingDepth / 2f),
                        new Vector3(wingW, roomH, wingDepth));
                    Room("Diwaniya", new Vector3(-half + 0.5f + 4.5f, topY, half - 0.5f - 3.5f),
                        new Vector3(9f, roomH, 7f));
                }
            }

            if (stagesDone < 3) return;

            // the roof: a parapet all round and lanterns over the gate
            float roofY = baseY + wallH;
            // Parapets run on three sides; the gate side has none.
            Block("Parapet S", new Vector3(0f, roofY + 0.2f, -half + 0.25f), new Vector3(side, 0.4f, 0.6f), clay, false);
            Block("Parapet E", new Vector3(half - 0.25f, roofY + 0.2f, 0f), new Vector3(0.6f, 0.4f, side), clay, false);
            Block("Parapet W", new Vector3(-half + 0.25f, roofY + 0.2f, 0f), new Vector3(0.6f, 0.4f, side), clay, false);

            // The gate leaves stand just outside the gate-side wall, clear of the 2.2 m opening.
            Block("Gate Leaf L", new Vector3(-1.15f, 1.5f, half + 0.5f), new Vector3(0.1f, 2.4f, 1.1f), door, false);
            Block("Gate Leaf R", new Vector3(1.15f, 1.5f, half + 0.5f), new Vector3(0.1f, 2.4f, 1.1f), door, false);
            Block("Gate Lintel", new Vector3(0f, 3.2f - 0.3f, half - 0.25f), new Vector3(2.8f, 0.4f, 0.7f), wood, false);
            Block("Lantern L", new Vector3(-1.6f, 2.7f, half + 0.15f), Vector3.one * 0.25f, lantern, false);
            Block("Lantern R", new Vector3(1.6f, 2.7f, half + 0.15f), Vector3.one * 0.25f, lantern, false);

            // danshal poles jutting from the roof line, front and back, clear of the gate
            for (float x = -half + 1.5f; x < half - 1f; x += 1.6f)
            {
                // For side 8 the loop gives x = −2.5, −0.9, 0.7 and 2.3. Every x gets a back pole,
                // but only −2.5 and 2.3 get a front pole, because the others fall within 2.2 of
                // the gate's centre.
                Pole(new Vector3(x, roofY - 0.35f, -half - 0.25f));
                if (Mathf.Abs(x) > 2.2f) Pole(new Vector3(x, roofY - 0.35f, half + 0.25f));
            }

            // The door is on the courtyard face of the back rooms, 0.06 m proud of it.
            Block("Room Door", new Vector3(0f, baseY + 2.2f / 2f, -half + 0.5f + backDepth + 0.06f), new Vector3(1.2f, 2.2f, 0.1f), door, false);
            if (metres >= 16)
            {
                // the liwan: a colonnaded crossing tying the three wings together
                float liwanZ = -half + 0.5f + backDepth + 1.6f;
                // For side 16 the columns fall at x = −5, −2.4, 0.2 and 2.8; the next step, 5.4,
                // passes half − 3.
                for (float x = -half + 3f; x <= half - 3f; x += 2.6f)
                    Block("Liwan Column", new Vector3(x, baseY + roomH / 2f, liwanZ), new Vector3(0.45f, roomH, 0.45f), clay);
                Block("Liwan Roof", new Vector3(0f, baseY + roomH + 0.1f, liwanZ - 0.8f), new Vector3(side - 1f, 0.2f, 1.9f), wood, false);
            }

            // a barjeel - a wind tower on the back rooms, two on the big house
            Barjeel(new Vector3(half * 0.45f, roofY, -half + 0.5f + backDepth / 2f));
            // The second wind tower, mirrored to −x, is added only at 24 metres.
            if (metres == 24)
                Barjeel(new Vector3(-half * 0.45f, roofY, -half + 0.5f + backDepth / 2f));
            if (metres == 24)
                Block("Diwaniya Door", new Vector3(-half + 0.5f + 4.5f, baseY + 2.2f / 2f, half - 0.5f + 0.06f), new Vector3(1.4f, 2.2f, 0.1f), door, false);
        }

        private void Room(string name, Vector3 centre, Vector3 size)
        {
            // The room is solid; its roof lip is 0.1 m larger each way and has no collider.
            Block(name, centre, size, clay);
            // overhanging roof band above the rooms
            Block(name + " Roof Lip", centre + Vector3.up * (size.y / 2f + 0.1f), new Vector3(size.x + 0.1f, 0.2f, size.z + 0.1f), coral, false);
        }

        /// <summary>A barjeel: a wind tower with four slots catching the breeze.</summary>
        private void Barjeel(Vector3 baseCentre)
        {
            // The tower is 1.8 m square and 3.6 m tall, standing on baseCentre.
            Block("Barjeel", baseCentre + Vector3.up * 1.8f, new Vector3(1.8f, 3.6f, 1.8f), clay);
            for (int face = 0; face < 4; face++)
            {
                // Face 0 points +z and each later face turns another 90°, giving +z, +x, −z and
                // −x.
                var dir = Quaternion.Euler(0f, face * 90f, 0f) * Vector3.forward;
                // Slots sit 0.91 m out, just past the tower's 0.9 m half-width. Faces 0 and 2 face
                // ±z, so their slot is thin in z; faces 1 and 3 are thin in x.
                Block("Barjeel Slot", baseCentre + Vector3.up * 2.8f + dir * 0.91f,
                      face % 2 == 0 ? new Vector3(1.1f, 1.4f, 0.04f) : new Vector3(0.04f, 1.4f, 1.1f), door, false);
            }
        }

        private void Pole(Vector3 at)
        {
            // The size passed here is overwritten below; the cylinder's scale is set after
            // rotating it.
            var d = Block("Danshal", at, new Vector3(0.14f, 0.14f, 0.9f), wood, false, PrimitiveType.Cylinder);
            // A 90° turn about x lays the cylinder along z, so the pole juts out from the wall.
            d.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            // Unity's cylinder primitive is 2 units tall, so a y scale of 0.45 makes the pole 0.9
            // m long.
            d.transform.localScale = new Vector3(0.14f, 0.45f, 0.14f);
        }

        private GameObject Block(string name, Vector3 localCentre, Vector3 size, Material m,
                                 bool solid = true, PrimitiveType primitive = PrimitiveType.Cube)
        {
            var go = GameObject.CreatePrimitive(primitive);
            go.name = name;
            // Parenting is done before placement; the position set next is in world space.
            go.transform.SetParent(houseRoot, false);
            // Offsets are added in world axes, so the plot's own rotation is not applied to the
            // house.
            go.transform.position = Centre + localCentre;
            // Cube primitives are 1 unit on a side, so size is in metres provided houseRoot is
            // unscaled.
            go.transform.localScale = size;
            go.GetComponent<Renderer>().sharedMaterial = m;
            // Decorative pieces lose their collider so they do not block movement.
            if (!solid) Remove(go.GetComponent<Collider>());
            return go;
        }

        private static void Remove(UnityEngine.Object o)
        {
            // In play mode Destroy takes effect at the end of the frame; in the editor it is
            // immediate, since Destroy is not allowed there.
            if (Application.isPlaying) UnityEngine.Object.Destroy(o);
            else UnityEngine.Object.DestroyImmediate(o);
        }

        // ------------------------------------------------------------------
        // saving
        // ------------------------------------------------------------------
        public void Restore(bool owned, DateTime leaseEnds, HouseSize built, HouseSize plan,
                            int stageIndex, IEnumerable<KeyValuePair<Item, int>> delivered,
                            int rupeesDelivered, IEnumerable<KeyValuePair<Item, int>> storage)
        {
            IsOwned = owned;
            LeaseEnds = leaseEnds;
            Built = built;
            Plan = plan == HouseSize.None ? null : Blueprints.Get(plan);
            // A saved index is clamped onto a real stage, so a value past the end resumes at the
            // last stage instead of finishing the plan.
            StageIndex = Plan != null ? Mathf.Clamp(stageIndex, 0, Plan.Stages.Length - 1) : 0;
            _delivered.Clear();
            // Saved delivery counts are taken as they are, without capping them at the stage's
            // needs.
            if (delivered != null) foreach (var kv in delivered) _delivered[kv.Key] = kv.Value;
            // A negative saved rupee total becomes zero.
            _rupeesDelivered = Mathf.Max(0, rupeesDelivered);
            Storage.Clear();
            // Zero or negative chest entries are dropped.
            if (storage != null) foreach (var kv in storage) if (kv.Value > 0) Storage[kv.Key] = kv.Value;
            // Redrawn after every field is set, because both methods read Plan, StageIndex and
            // Built.
            RebuildVisual();
            RefreshParts();
        }

        /// <summary>Show a finished house of the given size, with no plan underway.</summary>
        public void PreviewBuilt(HouseSize size)
        {
            // Only Built and Plan change; ownership, lease, StageIndex and delivery counts stay as
            // they were.
            Built = size;
            Plan = null;
            RebuildVisual();
            RefreshParts();
        }
    }

    /// <summary>The menu the player juggles over a workbench or storage chest -
    /// house sizes and plot management on one, the shared chest on the other.</summary>
    public static class HousingMenu
    {
        /// <summary>
        /// Which menu is up; Pen belongs to a farm pen rather than a plot.
        /// </summary>
        public enum Kind { None, Builder, Storage, Pen }

        public static Kind Open { get; private set; } = Kind.None;
        public static GameObject User { get; private set; }
        public static HomePlot Plot { get; private set; }
        public static Torvono.Farm.AnimalPen Pen { get; private set; }

        // the frame the menu last closed on - used to ignore the same press
        // that closed it
        private static int _closedFrame = -1;
        /// <summary>
        /// Starts at 0, so JustOpened is true on frame 0 until a menu opens.
        /// </summary>
        private static int _openedFrame;
        /// <summary>
        /// MasterBuilder.Interact checks this so the key press that closed the menu does not reopen
        /// it on the same frame.
        /// </summary>
        public static bool JustClosed => Time.frameCount == _closedFrame;
        /// <summary>True on the frame the menu opened - its number keys must not
        /// fire then.</summary>
        public static bool JustOpened => Time.frameCount == _openedFrame;

        public static void Show(Kind kind, GameObject user, HomePlot plot, Torvono.Farm.AnimalPen pen = null)
        {
            // Recording the frame lets the menu's own handlers skip the key press that opened it.
            Open = kind; User = user; Plot = plot; Pen = pen; _openedFrame = Time.frameCount;
            // Input is blocked under the "housing" key until Close releases it.
            TorvonoInput.Block("housing", true);
        }
        public static void Close()
        {
            // Clearing User and Plot means MasterBuilder.Update stops answering key presses for
            // this plot.
            Open = Kind.None; User = null; Plot = null; Pen = null; _closedFrame = Time.frameCount;
            TorvonoInput.Block("housing", false);
        }
    }
}
