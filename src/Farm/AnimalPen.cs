/*
 * Runs a player-owned animal pen on a home plot. Buying adds animals up to capacity, and feeding
 * keeps them fed for a time. While fed, each elapsed cycle adds product to a capped stock, which
 * the player collects into their bag. Interact opens the housing menu, and this pen's Update reads
 * number keys while that menu is showing it. Restore rebuilds the pen from saved values and adds
 * the production earned while the player was away. Each animal is a collider-free model of
 * primitives with an AnimalWander that strolls it around the pen.
 */
using Torvono.Core;
using Torvono.Game;
using Torvono.Gathering;
using Torvono.Housing;
using Torvono.Player;
using Torvono.Story;
using UnityEngine;

namespace Torvono.Farm
{
    public enum AnimalKind { Chicken, Sheep, Goat, Camel }

    /// <summary>A fenced area on the home plot. The player buys animals for it and feeds them (dates or
    /// rupees); the animals wander it and, while fed, the pen accumulates their product, collected by hand.
    /// Chickens -> eggs, sheep -> wool, goats -> meat, camels -> milk.</summary>
    public class AnimalPen : Interactable
    {
        /// <summary>
        /// Limits the animal count and also scales the stock cap, which is 40 per unit of capacity.
        /// </summary>
        public int capacity = 4;
        public HomePlot farm;
        public AnimalKind kind;
        public Vector2 halfSize = new Vector2(4f, 4f);
        public Material bodyMaterial;
        public Material darkMaterial;
        public int Count { get; private set; }
        public int Stock { get; private set; }
        /// <summary>How long one fed cycle lasts; stock is added at the end of each cycle.</summary>
        public float cycleSeconds = 120f;
        /// <summary>How long one feeding keeps the animals fed.</summary>
        public float fedSeconds = 600f;

        /// <summary>
        /// Both values are in Time.time seconds.
        /// </summary>
        float _fedUntil;
        float _nextProduce;

        public bool IsFed => Time.time < _fedUntil;
        public float FedRemaining => Mathf.Max(0f, _fedUntil - Time.time);
        /// <summary>How far into the current production cycle the pen is (0 when empty or unfed).</summary>
        public float CycleElapsed => Count <= 0 || !IsFed ? 0f
            : Mathf.Clamp(cycleSeconds - (_nextProduce - Time.time), 0f, cycleSeconds);

        public static int Price(AnimalKind k) => k switch
        {
            AnimalKind.Sheep => 150, AnimalKind.Goat => 120, AnimalKind.Camel => 600, _ => 40
        };

        public static Item Product(AnimalKind k) => k switch
        {
            AnimalKind.Sheep => Item.Wool, AnimalKind.Goat => Item.Meat, AnimalKind.Camel => Item.Milk, _ => Item.Eggs
        };

        /// <summary>
        /// Units each animal adds per completed cycle. Chickens fall to the default of 3.
        /// </summary>
        static int PerAnimal(AnimalKind k) => k switch { AnimalKind.Sheep => 2, AnimalKind.Goat => 1, AnimalKind.Camel => 2, _ => 3 };

        public static string Name(AnimalKind k) => k switch
        {
            AnimalKind.Sheep => "Sheep", AnimalKind.Goat => "Goats", AnimalKind.Camel => "Camels", _ => "Chickens"
        };

        public static string ArabicName(AnimalKind k) => k switch
        {
            AnimalKind.Sheep => "الغنم", AnimalKind.Goat => "الماعز", AnimalKind.Camel => "الإبل", _ => "الدجاج"
        };

        public override string Prompt => $"{Name(kind)} pen ({Count}/{capacity})";
        public override string PromptArabic => "زريبة " + ArabicName(kind);

        public override void Interact(GameObject player)
        {
            // Ignores the press in the frame the menu closed, so closing it does not reopen it at
            // once.
            if (HousingMenu.JustClosed) return;
            HousingMenu.Show(HousingMenu.Kind.Pen, player, farm, this);
        }

        bool Access()
        {
            // A pen with no plot assigned is always usable.
            if (farm != null && !farm.CanUse)
            {
                PrototypeHUD.Show($"Rent or buy {farm.plotName} first.", 3f);
                return false;
            }
            return true;
        }

        public bool Buy(GameObject player)
        {
            if (!Access()) return false;
            if (Count >= capacity) { PrototypeHUD.Show("This pen is full.", 2f); return false; }
            PlayerStats stats = player.GetComponent<PlayerStats>();
            if (stats == null || !stats.TrySpend(Price(kind)))
            {
                PrototypeHUD.Show($"An animal costs {Price(kind)} rupees.", 2f);
                return false;
            }
            Count++;
            SpawnAnimal();
            // The first animal starts the cycle clock. Later animals join the running cycle and
            // add to its batch.
            if (Count == 1) _nextProduce = Time.time + cycleSeconds;
            return true;
        }

        /// <summary>Feed the animals: 2 dates or 20 rupees, funds a few production cycles.</summary>
        public bool Feed(GameObject player)
        {
            if (!Access() || Count == 0) return false;
            Inventory inventory = player.GetComponent<Inventory>();
            PlayerStats stats = player.GetComponent<PlayerStats>();
            // Dates are tried first. Rupees are charged only when removing the dates fails.
            bool paid = inventory != null && inventory.TryRemove(Item.Dates, 2)
                || stats != null && stats.TrySpend(20);
            if (!paid)
            {
                PrototypeHUD.Show("Feeding needs 2 dates or 20 rupees.", 2f);
                return false;
            }
            // An unfed pen starts a fresh cycle here. Otherwise a deadline that passed while unfed
            // would pay out at once.
            if (!IsFed) _nextProduce = Time.time + cycleSeconds;
            // Feeding while still fed stacks the time. With 200 seconds left, the pen is fed for
            // 800 seconds.
            _fedUntil = Mathf.Max(_fedUntil, Time.time) + fedSeconds;
            PrototypeHUD.Show($"The {Name(kind).ToLower()} are fed.", 1.5f);
            return true;
        }

        /// <summary>Moves the stock into the player's bag (whatever fits). Returns the amount moved.</summary>
        public int Collect(GameObject player)
        {
            if (!Access() || Stock == 0) return 0;
            Inventory inventory = player.GetComponent<Inventory>();
            // Only what the bag accepts is removed from stock. The rest stays for a later
            // collection.
            int moved = inventory != null ? inventory.Add(Product(kind), Stock, true) : 0;
            Stock -= moved;
            return moved;
        }

        void Update()
        {
            // At most one batch per frame. The next deadline is counted from now, so a late frame
            // does not carry its lateness forward.
            if (Count > 0 && IsFed && Time.time >= _nextProduce)
            {
                // Four chickens add 12 per cycle, and stock is capped at 160 with capacity 4.
                Stock = Mathf.Min(Stock + PerAnimal(kind) * Count, 40 * capacity);
                _nextProduce = Time.time + cycleSeconds;
            }

            // Number keys apply only while the menu shows this pen, and not in the frame it
            // opened.
            if (HousingMenu.Open != HousingMenu.Kind.Pen || HousingMenu.Pen != this || HousingMenu.JustOpened) return;
            if (TorvonoInput.MenuClosePressed) { HousingMenu.Close(); return; }
            GameObject user = HousingMenu.User;
            switch (TorvonoInput.NumberPressed)
            {
                case 1: Buy(user); break;
                case 2: Feed(user); break;
                case 3:
                {
                    int given = Collect(user);
                    if (given > 0) PrototypeHUD.Show($"Collected {given} {Items.Name(Product(kind)).ToLower()}.", 2f);
                    break;
                }
            }
        }

        /// <summary>Restore saved state; `secondsAway` passes at the animals' own rate, capped
        /// by how long the pen was fed before the player left.</summary>
        public void Restore(int count, int stock, float fedRemaining, double secondsAway, float cycleElapsed = 0f)
        {
            // Removes only the spawned animals and leaves other children in place.
            foreach (Transform child in transform)
                if (child.GetComponent<AnimalWander>() != null) Destroy(child.gameObject);
            Count = 0;
            int wanted = Mathf.Clamp(count, 0, capacity);
            for (int i = 0; i < wanted; i++) { Count++; SpawnAnimal(); }

            float away = (float)System.Math.Max(0.0, secondsAway);
            // Production only accrues while the pen was fed. Time away beyond the remaining fed
            // time produces nothing.
            float fedSpan = Mathf.Min(away, Mathf.Max(0f, fedRemaining));
            float elapsed = Mathf.Clamp(cycleElapsed, 0f, cycleSeconds) + fedSpan;
            int cycles = Count > 0 ? Mathf.FloorToInt(elapsed / cycleSeconds) : 0;
            Stock = Mathf.Min(Mathf.Max(0, stock) + cycles * PerAnimal(kind) * Count, 40 * capacity);
            _fedUntil = Time.time + Mathf.Max(0f, fedRemaining - away);
            // With cycle 120, cycleElapsed 30, fedRemaining 500 and 1000 seconds away: fed span
            // 500, elapsed 530, 4 cycles, 50 left over, so the next batch is due in 70 seconds.
            // Four chickens add 48, and the pen returns unfed.
            _nextProduce = Time.time + cycleSeconds - (elapsed - cycles * cycleSeconds);
        }

        void SpawnAnimal()
        {
            // Count must already be raised, since the new name uses the current count.
            GameObject animal = new GameObject($"{Name(kind)} {Count}");
            animal.transform.SetParent(transform, false);
            // Placed within 70% of the pen's half-size so new animals start clear of the fence.
            Vector2 p = new Vector2(Random.Range(-halfSize.x, halfSize.x), Random.Range(-halfSize.y, halfSize.y)) * 0.7f;
            animal.transform.localPosition = new Vector3(p.x, 0f, p.y);
            float scale = kind switch { AnimalKind.Camel => 1.9f, AnimalKind.Chicken => 0.35f, AnimalKind.Goat => 0.8f, _ => 0.9f };
            // Offsets and sizes are given for a unit animal and multiplied by the kind's scale.
            // Colliders are removed so the animals never block anyone.
            void Part(PrimitiveType t, Vector3 pos, Vector3 size, Material m)
            {
                GameObject p = GameObject.CreatePrimitive(t);
                Destroy(p.GetComponent<Collider>());
                p.transform.SetParent(animal.transform, false);
                p.transform.localPosition = pos * scale;
                p.transform.localScale = size * scale;
                p.GetComponent<Renderer>().sharedMaterial = m;
            }
            if (kind == AnimalKind.Chicken)
            {
                Part(PrimitiveType.Sphere, new Vector3(0f, 0.9f, 0f), new Vector3(0.9f, 0.8f, 1.1f), bodyMaterial);
                Part(PrimitiveType.Sphere, new Vector3(0f, 1.5f, 0.45f), Vector3.one * 0.45f, bodyMaterial);
                Part(PrimitiveType.Cube, new Vector3(0f, 1.45f, 0.75f), new Vector3(0.12f, 0.1f, 0.25f), darkMaterial);
                Part(PrimitiveType.Cylinder, new Vector3(-0.15f, 0.25f, 0f), new Vector3(0.08f, 0.25f, 0.08f), darkMaterial);
                Part(PrimitiveType.Cylinder, new Vector3(0.15f, 0.25f, 0f), new Vector3(0.08f, 0.25f, 0.08f), darkMaterial);
            }
            else
            {
                Part(PrimitiveType.Capsule, new Vector3(0f, 0.85f, 0f), new Vector3(0.55f, 0.55f, 0.55f), bodyMaterial);
                // Child 0 is the capsule just made, laid on its side to form a horizontal body.
                animal.transform.GetChild(0).localRotation = Quaternion.Euler(90f, 0f, 0f);
                if (kind == AnimalKind.Camel)
                    Part(PrimitiveType.Sphere, new Vector3(0f, 1.2f, -0.05f), new Vector3(0.45f, 0.4f, 0.5f), bodyMaterial);
                // The camel's longer neck also raises its head by the same extra length.
                float neckLen = kind == AnimalKind.Camel ? 0.55f : 0.25f;
                Part(PrimitiveType.Cube, new Vector3(0f, 0.95f + neckLen / 2, 0.55f),
                    new Vector3(0.18f, 0.35f + neckLen, 0.18f), bodyMaterial);
                Part(PrimitiveType.Cube, new Vector3(0f, 1.2f + neckLen, 0.72f),
                    new Vector3(0.22f, 0.22f, 0.38f), bodyMaterial);
                foreach ((float x, float z) in new[] { (-0.18f, 0.35f), (0.18f, 0.35f), (-0.18f, -0.35f), (0.18f, -0.35f) })
                    Part(PrimitiveType.Cylinder, new Vector3(x, 0.32f, z), new Vector3(0.1f, 0.32f, 0.1f), darkMaterial);
            }
            AnimalWander wander = animal.AddComponent<AnimalWander>();
            // Wandering is kept to 80% of the pen so animals stay inside the fence.
            wander.halfSize = halfSize * 0.8f;
            wander.speed = kind == AnimalKind.Chicken ? 1.2f : 0.7f;
        }
    }

    /// <summary>Idle wandering inside a pen's area.</summary>
    public class AnimalWander : MonoBehaviour
    {
        public Vector2 halfSize = new Vector2(3f, 3f);
        public float speed = 0.7f;

        /// <summary>
        /// Target point in the parent's local space.
        /// </summary>
        Vector3 _target;
        float _wait;

        void Start() => Pick();

        void Pick()
        {
            _target = new Vector3(Random.Range(-halfSize.x, halfSize.x), 0f, Random.Range(-halfSize.y, halfSize.y));
            _wait = Random.Range(1f, 4f);
        }

        /// <summary>
        /// Waits only after reaching a point. New targets are chosen within halfSize around the
        /// parent's origin.
        /// </summary>
        void Update()
        {
            Vector3 to = _target - transform.localPosition;
            if (to.magnitude < 0.15f)
            {
                _wait -= Time.deltaTime;
                if (_wait <= 0f) Pick();
                return;
            }
            transform.localPosition += to.normalized * (speed * Time.deltaTime);
            transform.localRotation = Quaternion.Slerp(transform.localRotation,
                Quaternion.LookRotation(to), 4f * Time.deltaTime);
            Vector3 p = transform.localPosition;
            // Height is rewritten every frame as a small hop of up to 0.04, so the animal's height
            // never drifts.
            p.y = Mathf.Abs(Mathf.Sin(Time.time * 8f)) * 0.04f;
            transform.localPosition = p;
        }
    }
}
