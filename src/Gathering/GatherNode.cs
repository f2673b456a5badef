/*
 * Each enabled node puts itself in the shared Nodes list, and Nearest searches that list. Interact
 * hands the node to the player's Gatherer, which calls Harvest once its wind-up ends. Harvest
 * rolls the loot into the bag, may try for a pearl-bed token, then marks the node spent until
 * _readyAt; Update flips it back once that time passes. SaveKey and Restore let a save bring back
 * the remaining wait, and every state change swaps the full and depleted visuals.
 */
using System.Collections.Generic;
using UnityEngine;
using Torvono.Story;

namespace Torvono.Gathering
{
    /// <summary>
    /// A spot someone can gather from — a palm, a sidr, a clay bank, a salt flat,
    /// a pearl bed, an arfaj bush. E breaks the material loose; the spot is used
    /// up for a while and shows its regrowing form until it is ready again.
    /// </summary>
    public class GatherNode : Interactable
    {
        /// <summary>
        /// Holds only enabled nodes, because OnEnable adds and OnDisable removes.
        /// </summary>
        public static readonly List<GatherNode> Nodes = new List<GatherNode>();

        public NodeKind kind;

        [Header("Great rocks and great arfaj (three of each round every town)")]
        [Tooltip("A great one: bigger, gives a bonus and sometimes gold.")]
        public bool special;

        [Tooltip("Shown while ready; hidden while regrowing.")]
        public GameObject fullVisual;
        [Tooltip("Shown while regrowing (a stump, rubble).")]
        public GameObject depletedVisual;

        public bool IsReady { get; private set; } = true;

        /// <summary>
        /// The Time.time at which a spent node becomes ready again; it only matters while IsReady
        /// is false.
        /// </summary>
        private float _readyAt;
        /// <summary>
        /// With _readyAt 150 at time 130 this gives 20. The clamp keeps it at 0 in any frame after
        /// the deadline but before Update marks the node ready.
        /// </summary>
        public float RespawnRemaining => IsReady ? 0f : Mathf.Max(0f, _readyAt - Time.time);

        protected override void OnEnable()
        {
            base.OnEnable();
            Nodes.Add(this);
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            Nodes.Remove(this);
        }

        /// <summary>Which kind of place yields this item — drives the quests that
        /// name the material ("some palm wood" means a palm).</summary>
        public static NodeKind? SourceOf(Item item) => item switch
        {
            Item.PalmWood => NodeKind.Palm,
            Item.SidrWood => NodeKind.Sidr,
            Item.CoralStone => NodeKind.CoralRock,
            Item.Clay => NodeKind.ClayPit,
            Item.Salt => NodeKind.SaltPile,
            Item.Shells => NodeKind.PearlBed,
            Item.Arfaj => NodeKind.Arfaj,
            _ => null
        };

        /// <summary>
        /// Returns null when no node of this kind is enabled. When every match is spent, it still
        /// returns the nearest of them.
        /// </summary>
        public static GatherNode Nearest(NodeKind kind, Vector3 from)
        {
            GatherNode best = null;
            float bestDist = float.MaxValue;
            foreach (var n in Nodes)
            {
                if (n.kind != kind) continue;
                // Spent nodes get 1000 added, so a ready node wins unless it is more than 1000
                // units farther away. For example, a ready node 300 away (score 300) beats a spent
                // one 50 away (score 1050).
                float d = Vector3.Distance(from, n.transform.position) + (n.IsReady ? 0f : 1000f);
                if (d < bestDist) { bestDist = d; best = n; }
            }
            return best;
        }

        public float respawnSeconds = 120f;
        public float gatherSeconds = 1.6f;

        [Tooltip("Pearl beds only: chance per dive of a Torvono token (they come only from the sea).")]
        [Range(0f, 1f)] public float tokenChance = 0.05f;

        [Tooltip("Extra pieces of its material every time (great ones only).")]
        public int bonus = 10;
        [Tooltip("Chance of a gold nugget (great ones only).")]
        [Range(0f, 1f)] public float goldChance = 0.05f;

        /// <summary>
        /// Regrowing nodes cannot be used.
        /// </summary>
        public override bool CanInteract => IsReady;

        public override string Prompt
        {
            get
            {
                // Great ones only tell arfaj apart from everything else; any other kind reads as a
                // rock.
                if (special)
                    return kind == NodeKind.Arfaj ? "Cut the great arfaj" : "Break the great rock";
                return kind switch
                {
                    NodeKind.Arfaj => "Cut arfaj",
                    NodeKind.Palm => "Chop palm",
                    NodeKind.Sidr => "Chop sidr",
                    NodeKind.CoralRock => "Break coral stone",
                    NodeKind.ClayPit => "Dig clay",
                    NodeKind.PearlBed => "Dive the pearl bed",
                    _ => "Collect salt"
                };
            }
        }

        public override string PromptArabic
        {
            get
            {
                if (special)
                    return kind == NodeKind.Arfaj ? "اقطع العرفجة الكبيرة" : "اكسر الصخرة الكبيرة";
                return kind switch
                {
                    NodeKind.Arfaj => "اقطع العرفج",
                    NodeKind.Palm => "قص النخلة",
                    NodeKind.Sidr => "قص السدرة",
                    NodeKind.CoralRock => "اكسر حجر الفروش",
                    NodeKind.ClayPit => "احفر الطين",
                    NodeKind.PearlBed => "غوص على الهير",
                    _ => "اجمع الملح"
                };
            }
        }

        public override void Interact(GameObject player)
        {
            var gatherer = player.GetComponent<Gatherer>();
            if (gatherer != null) gatherer.Begin(this);
        }

        /// <summary>
        /// The ready check means a second call while the node is regrowing gives nothing.
        /// </summary>
        public void Harvest(Inventory bag)
        {
            if (!IsReady) return;
            foreach (var (item, count) in Roll())
                bag.Add(item, count);

            // The sea keeps its own: a rare token comes up once in a while.
            if (kind == NodeKind.PearlBed)
            {
                // The token is tried through PlayerStats on the bag's object; without it the
                // shells still arrive.
                var stats = bag.GetComponent<Player.PlayerStats>();
                if (stats != null) stats.DiveForToken(tokenChance);
            }

            IsReady = false;
            // Harvesting at time 30 with respawnSeconds 120 makes the node ready at 150.
            _readyAt = Time.time + respawnSeconds;
            SetVisual(false);
        }

        /// <summary>
        /// Polls each frame; no timer or coroutine brings the node back.
        /// </summary>
        private void Update()
        {
            if (!IsReady && Time.time >= _readyAt)
            {
                IsReady = true;
                SetVisual(true);
            }
        }

        // Gathered-out state survives a save: after a restart the spot is
        // still a stump until its wait is over, not ripe again.
        public string SaveKey => $"{kind}:{transform.position.x:0.0},{transform.position.z:0.0}";

        /// <summary>
        /// A zero or negative wait means ready now. A positive wait counts from the current
        /// Time.time, so the remaining time picks up from the moment of restore.
        /// </summary>
        public void Restore(float secondsLeft)
        {
            IsReady = secondsLeft <= 0f;
            _readyAt = Time.time + Mathf.Max(0f, secondsLeft);
            SetVisual(IsReady);
        }

        /// <summary>
        /// Either visual may be unassigned, and each is skipped when null.
        /// </summary>
        private void SetVisual(bool ready)
        {
            if (fullVisual != null) fullVisual.SetActive(ready);
            if (depletedVisual != null) depletedVisual.SetActive(!ready);
        }

        /// <summary>
        /// The integer Random.Range never returns its upper bound, so Palm gives 6 to 10 wood and,
        /// half the time, 2 to 4 dates.
        /// </summary>
        private List<(Item, int)> Roll()
        {
            var gained = new List<(Item, int)>();
            switch (kind)
            {
                case NodeKind.Palm:
                    gained.Add((Item.PalmWood, Random.Range(6, 11)));
                    if (Random.value < 0.5f) gained.Add((Item.Dates, Random.Range(2, 5)));
                    break;
                case NodeKind.Sidr:
                    gained.Add((Item.SidrWood, Random.Range(4, 8)));
                    if (Random.value < 0.08f) gained.Add((Item.SidrHoney, 1));
                    break;
                case NodeKind.CoralRock:
                    gained.Add((Item.CoralStone, Random.Range(10, 17)));
                    // coral holds pearls and fossils too, but only rarely
                    if (Random.value < 0.04f) gained.Add((Item.Pearl, 1));
                    if (Random.value < 0.06f) gained.Add((Item.Fossil, 1));
                    break;
                case NodeKind.ClayPit:
                    gained.Add((Item.Clay, Random.Range(8, 15)));
                    break;
                case NodeKind.PearlBed:
                    gained.Add((Item.Shells, Random.Range(3, 7)));
                    // a pearl comes up only rarely
                    if (Random.value < 0.06f) gained.Add((Item.Pearl, 1));
                    break;
                case NodeKind.Arfaj:
                    gained.Add((Item.Arfaj, Random.Range(4, 9)));
                    break;
                // Any kind not listed above, salt piles included, gives 4 to 8 salt.
                default:
                    gained.Add((Item.Salt, Random.Range(4, 9)));
                    break;
            }

            // A great one: a heavier haul, and a chance at gold besides.
            if (special && gained.Count > 0)
            {
                // The bonus goes only to the first entry, the node's own material. A palm roll of
                // 8 gives 8 + 10 = 18 wood, and the dates stay as rolled.
                gained[0] = (gained[0].Item1, gained[0].Item2 + bonus);
                // Gold is one nugget at this node's own goldChance, rolled after the bonus.
                if (Random.value < goldChance) gained.Add((Item.Gold, 1));
            }
            return gained;
        }
    }
}
