using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Torvono.Combat;
using Torvono.Core;
using Torvono.Crafting;
using Torvono.Farm;
using Torvono.Gathering;
using Torvono.Housing;
using Torvono.Loot;
using Torvono.Mounts;
using Torvono.Player;
using Torvono.Story;

namespace Torvono.Game
{
    /// <summary>
    /// Autosaves the world so it still exists when you come back — your
    /// horses, your home, your pens and your progress.
    ///
    /// One small file on your computer (persistentDataPath). It happens by
    /// itself every minute, when the game is paused and whenever you quit;
    /// the save key saves now.
    ///
    /// What comes back:
    ///   • Your rupees, your tokens, your bag, your gear, your level and your class.
    ///   • Which plots are yours, what's still in them, what's built so far —
    ///     and for how long you still own them.
    ///   • Your pens: who's there, who's been fed, how far along the cycle is,
    ///     with the time you were away counted.
    ///   • Every gathering spot that was spent.
    ///
    /// Bad saves are ignored and the game starts fresh rather than failing.
    /// </summary>
    public class SaveSystem : MonoBehaviour
    {
        public static SaveSystem Instance { get; private set; }

        /// <summary>Raised after a save is written, carrying its exact JSON.</summary>
        public static event System.Action<string> Saved;

        public float autosaveSeconds = 60f;

        /// <summary>Where the save is written.</summary>
        public string Path { get; set; }
        public DateTime? LastSaved { get; private set; }

        // Off for the smoke tests and the editor so they never overwrite a
        // player's world — but UsePath() lets a test save to its own
        // file when it means to prove the save works.
        public static bool AutomaticOff;
        bool _pathOverridden;
        /// <summary>
        /// A path given through UsePath turns saving on even under AutomaticOff or in batch mode;
        /// otherwise both must be clear.
        /// </summary>
        public bool Automatic => _pathOverridden || (!AutomaticOff && !Application.isBatchMode);

        bool Enabled => Automatic;

        void Awake()
        {
            Instance = this;
            // Default location; UsePath replaces it and also turns saving on.
            Path = System.IO.Path.Combine(Application.persistentDataPath, "torvono_save.json");
        }

        public void UsePath(string path)
        {
            Path = path;
            _pathOverridden = true;
        }

        IEnumerator Start()
        {
            // Everything Awakes first so the spawner, the shop and the
            // scene's layout all exist before the soul is put back.
            yield return null;
            // A load is tried only when the file exists; when it is absent or Load fails, the
            // world keeps its scene defaults.
            if (Enabled && File.Exists(Path) && Load())
                PrototypeHUD.Show("Welcome back! Your progress was loaded.", 3f);
            // Set even when nothing was loaded, so a first run or an unreadable save still starts
            // autosaving, and the next save replaces the unreadable file with the current world.
            _loaded = true;
            _nextAutosave = Time.time + autosaveSeconds;
        }

        void Update()
        {
            if (!_loaded || !Enabled) return;
            // A save-key press does not push back the autosave timer, so an autosave can follow it
            // within the same minute.
            if (TorvonoInput.SavePressed) { if (Save()) PrototypeHUD.Show("Game saved.", 1.5f); }
            else if (Time.time >= _nextAutosave) { Save(); _nextAutosave = Time.time + autosaveSeconds; }
        }

        // Quitting always saves — never make someone lose a run
        // because they closed the window.
        void OnApplicationQuit() { if (_loaded && Enabled) Save(); }
        void OnApplicationPause(bool paused) { if (paused && _loaded && Enabled) Save(); }

        bool _loaded;
        float _nextAutosave;

        // --- save / load ----------------------------------------------------

        public bool Save()
        {
            // Before the first load the world is still blank; writing it would replace the save.
            if (!Automatic || !_loaded) return false;
            try
            {
                SaveData data = Capture();
                // The new save goes to a side file first, so a failure while serializing or
                // writing leaves the previous save untouched.
                string tmp = Path + ".tmp";
                File.WriteAllText(tmp, JsonUtility.ToJson(data, true));
                // The old file is removed before the move because File.Move without an overwrite
                // flag throws when the destination exists.
                if (File.Exists(Path)) File.Delete(Path);
                File.Move(tmp, Path);
                LastSaved = DateTime.UtcNow;
                // Hand listeners the exact bytes just written.
                Saved?.Invoke(File.ReadAllText(Path));
                return true;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Torvono] Save failed: " + e.Message);
                return false;
            }
        }

        SaveData Capture()
        {
            // This stamp is on GameClock, not the wall clock; Apply measures the pens' time away
            // from it and AdoptIfNewer compares saves by it.
            var data = new SaveData { version = SaveData.CurrentVersion, savedAtTicks = GameClock.Now().Ticks };

            var player = PlayerStats.Instance;
            if (player)
            {
                Transform pt = player.transform;
                data.position = pt.position;
                // Swimming puts you in the sea; land is where you came from.
                var stance = player.GetComponent<ThirdPersonController>();
                // Vector3.zero means no land position is known; Apply also treats a zero position
                // as none saved.
                if (stance && stance.IsSwimming && stance.LastLandPosition != Vector3.zero)
                    data.position = stance.LastLandPosition;
                data.yaw = pt.eulerAngles.y;
                data.level = player.Level;
                data.xp = player.Xp;
                data.rupees = player.Rupees;
                data.tokens = player.TorvonoTokens;
                data.dryDives = player.DryDives;
                data.tokensToday = player.TokensCountedToday;
                data.tokenDayTicks = player.TokenDay.Ticks;

                var combat = player.GetComponent<PlayerCombat>();
                if (combat)
                    data.playerClass = (int)combat.CurrentClass;

                var bag = player.GetComponent<Inventory>();
                if (bag)
                    data.bag = Pairs(bag.Contents());

                // Your gear survives the night too.
                var gear = player.GetComponent<Equipment>();
                if (gear)
                {
                    data.dagger = gear.DaggerName;
                    data.daggerBonus = gear.DaggerBonus;
                    data.drum = gear.DrumName;
                    data.drumBonus = gear.DrumBonus;
                    data.armor = gear.ArmorName;
                    data.armorHealth = gear.ArmorHealth;
                    data.anchor = gear.AnchorName;
                    data.anchorBonus = gear.AnchorBonus;
                }
            }

            var quest = QuestManager.Instance;
            if (quest)
            {
                // Enums are stored by their number, so reordering or inserting members of Step,
                // PlayerClass, Item, HouseSize, the pen kind or OysterRarity changes what existing
                // saves mean.
                data.questStep = (int)quest.Current;
                data.questProgress = quest.Progress;
                data.nextReward = quest.NextReward;
                // A chest whose lid was never lifted is still a chest.
                foreach (var ch in quest.UnopenedRewards())
                    data.unopenedRewards.Add(new RewardSave { chest = ch.reward, rarity = (int)ch.rarity });
            }

            // Whether your name is written to you in Arabic or in Latin letters.
            data.arabicFirst = PrototypeHUD.ArabicFirst;

            // Which lodges you've reached by the sign posts — you walked
            // them, so they're still yours.
            if (Explorer.Instance) data.teleports = Explorer.Instance.Found;

            // The milestones you've earned and the points they paid.
            data.achievements = Achievements.All;
            data.achievementPoints = Achievements.Points;

            // The character you made: the appearance, the name and whether
            // it was made at all.
            var look = player ? player.GetComponentInChildren<CharacterLook>() : null;
            if (look)
            {
                data.appearance = look.Current.Encode();
                data.characterName = look.CharacterName;
                data.characterCreated = look.Created;
            }

            // Your horses and what they're carrying.
            var rider = player ? player.GetComponent<Rider>() : null;
            if (rider)
            {
                data.horses = rider.Owned;
                data.activeHorse = rider.Active;
                data.cargo = rider.CargoList;
            }

            // Your home and what's in it. An untouched plot is simply
            // omitted — the next game starts there fresh.
            foreach (var plot in HomePlot.All)
            {
                // Apply only touches plots that have an entry, so an omitted plot keeps whatever
                // state the scene gives it.
                if (plot.IsUntouched) continue;
                data.plots.Add(new PlotSave
                {
                    name = plot.plotName,
                    owned = plot.IsOwned,
                    leaseEndsTicks = plot.LeaseEnds.Ticks,
                    built = (int)plot.Built,
                    plan = plot.Plan != null ? (int)plot.Plan.Size : 0,
                    stage = plot.StageIndex,
                    delivered = Pairs(plot.DeliveredSoFar),
                    sahteetDelivered = plot.RupeesDelivered,
                    storage = Pairs(plot.Storage),
                });
            }

            // Every gathering spot that was spent — still spent.
            foreach (GatherNode node in GatherNode.Nodes)
            {
                // Ready nodes are left out; on load any node without an entry gets zero seconds
                // left.
                if (node.IsReady) continue;
                // The respawn is stored as an absolute time on GameClock so it keeps counting
                // while the game is closed: 90 seconds left at save time, loaded 60 game-clock
                // seconds later, leaves 30.
                data.nodes.Add(new NodeSave
                {
                    key = node.SaveKey,
                    readyAtTicks = GameClock.Now().AddSeconds(node.RespawnRemaining).Ticks,
                });
            }

            // Pens are written with their kind only, with no name or position, and Apply matches
            // them back by kind alone.
            foreach (var pen in FindObjectsByType<AnimalPen>(FindObjectsSortMode.None))
            {
                data.pens.Add(new PenSave
                {
                    kind = (int)pen.kind,
                    count = pen.Count,
                    stock = pen.Stock,
                    fedRemaining = pen.FedRemaining,
                    cycleElapsed = pen.CycleElapsed,
                });
            }

            return data;
        }

        public bool Load()
        {
            // Loading is refused whenever saving is off.
            if (!Automatic) return false;
            try
            {
                SaveData data = JsonUtility.FromJson<SaveData>(File.ReadAllText(Path));
                // A null result counts as no save and leaves the world as it is.
                if (data == null) return false;
                Apply(data);
                return true;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Torvono] Load failed (starting fresh): " + e.Message);
                return false;
            }
        }

        void Apply(SaveData data)
        {
            var player = PlayerStats.Instance;
            if (player)
            {
                // Saves from before the two counts were split carried the
                // number you'd earned under the old name.
                int rupees = data.version >= 6 ? data.rupees : data.sahteet;

                // Saves before version 6 take their money from sahteet: a version 5 save with
                // sahteet 250 restores 250 rupees. A tokenDayTicks of 0 becomes DateTime year 1.
                player.Restore(data.level, data.xp, rupees, data.tokens, data.dryDives,
                               data.tokensToday, new DateTime(data.tokenDayTicks));

                var bag = player.GetComponent<Inventory>();
                if (bag)
                    bag.Restore(Dict(data.bag));

                // Your gear first and your class second.
                var gear = player.GetComponent<Equipment>();
                if (gear)
                    gear.Restore(data.dagger, data.daggerBonus, data.drum, data.drumBonus,
                                 data.armor, data.armorHealth, data.anchor, data.anchorBonus);

                // The class is what you left it as. With the chooser in front of you
                // the same load picks it there instead.
                var picked = (PlayerClass)data.playerClass;
                if (ClassSelect.Instance != null && ClassSelect.Instance.IsOpen)
                    ClassSelect.Instance.Choose(picked);
                else
                    player.GetComponent<PlayerCombat>()?.SetClass(picked);

                // Coming back is always at full health.
                var hp = player.GetComponent<Health>();
                if (hp) hp.ResetFull();

                var cc = player.GetComponent<ThirdPersonController>();
                // A zero position counts as not recorded, and the player is not moved from the
                // scene spawn.
                if (cc && data.position != Vector3.zero)
                {
                    // Older saves are in the first map's numbers. Then and only
                    // then: a save made in the new world is never shifted.
                    Vector3 at = data.position;
                    Quaternion facing = Quaternion.Euler(0f, data.yaw, 0f);
                    // Only saves before version 10 are converted. Their height is rebuilt from the
                    // terrain and never set below 0: ground sampled at 3.2 on a terrain sitting at
                    // -1 gives 2.2, so the player stands at 3.3, then 3.4 with the lift below.
                    if (data.version < 10)
                    {
                        at = World.FromFirstMap(at);
                        // Where the ground is, read the ground, so you land
                        // a little above it rather than buried.
                        Terrain old = Terrain.activeTerrain;
                        // With no active terrain the ground counts as 0, giving a height of 1.1.
                        float ground = old != null
                            ? old.SampleHeight(at) + old.transform.position.y : 0f;
                        at.y = Mathf.Max(ground, 0f) + 1.1f;
                    }

                    // The extra 0.1 applies to every restored position, old or new.
                    cc.SetCheckpoint(at + Vector3.up * 0.1f, facing);
                    cc.Respawn(false);
                }
            }

            if (QuestManager.Instance)
            {
                var chests = new List<(int chest, OysterRarity rarity)>();
                if (data.unopenedRewards != null)
                    foreach (var ch in data.unopenedRewards) chests.Add((ch.chest, (OysterRarity)ch.rarity));
                QuestManager.Instance.Restore((QuestManager.Step)data.questStep, data.questProgress,
                                              data.nextReward, chests);
            }

            // What the names are written in; an older save that never
            // recorded one comes back Arabic first.
            PrototypeHUD.ArabicFirst = data.arabicFirst;

            Explorer.Instance?.Restore(data.teleports);

            Achievements.Restore(data.achievements, data.achievementPoints);

            var look = player ? player.GetComponentInChildren<CharacterLook>() : null;
            if (look)
            {
                look.Created = data.characterCreated;
                look.CharacterName = data.characterName ?? "";
                look.Apply(CharacterAppearance.Decode(data.appearance));
            }

            var rider = player ? player.GetComponent<Rider>() : null;
            if (rider) rider.Restore(data.horses, data.activeHorse, data.cargo);

            foreach (var save in data.plots)
            {
                // Plots are matched by plotName; a saved name with no plot in the scene is
                // skipped, so renaming a plot drops its saved state.
                var plot = HomePlot.All.Find(p => p.plotName == save.name);
                if (plot == null) continue;
                plot.Restore(save.owned, new DateTime(save.leaseEndsTicks),
                             (HouseSize)save.built, (HouseSize)save.plan, save.stage,
                             Dict(save.delivered), save.sahteetDelivered, Dict(save.storage));
            }

            if (data.nodes != null)
            {
                var ready = new Dictionary<string, long>();
                // Should two entries share a key, the later one wins.
                foreach (var node in data.nodes) ready[node.key] = node.readyAtTicks;
                foreach (GatherNode node in GatherNode.Nodes)
                {
                    // Nodes missing from the save restore with zero seconds left; a ready time
                    // already passed gives a negative value.
                    float left = ready.TryGetValue(node.SaveKey, out long at)
                        ? (float)(new DateTime(at) - GameClock.Now()).TotalSeconds
                        : 0f;
                    node.Restore(left);
                }
            }

            // The pens move while you're away, on the island's own clock.
            double away = (GameClock.Now() - new DateTime(data.savedAtTicks)).TotalSeconds;
            // Time away is in GameClock seconds between the save's stamp and now, and every pen
            // gets the same figure.
            var pens = FindObjectsByType<AnimalPen>(FindObjectsSortMode.None);
            // Every pen whose kind matches a saved entry is restored from it; with several entries
            // of one kind, each such pen ends with the last entry's values.
            foreach (var save in data.pens)
                foreach (var pen in pens)
                    if ((int)pen.kind == save.kind)
                        pen.Restore(save.count, save.stock, save.fedRemaining, away, save.cycleElapsed);
        }

        // --- cloud sync -----------------------------------------------------
        // The save file is the whole player, so copying it between computers is
        // the whole feature: your world follows your account, not the machine.

        /// <summary>Whether this computer has anything worth uploading yet — a
        /// computer with no save must never overwrite the one in the cloud.</summary>
        public bool HasSave => File.Exists(Path);

        /// <summary>Take the cloud's save only if it is NEWER than ours. Saves
        /// are stamped with the island's clock, so this is one comparison and
        /// the cloud can never quietly hand you back an older world.</summary>
        public bool AdoptIfNewer(string cloudJson)
        {
            if (!Automatic || string.IsNullOrEmpty(cloudJson)) return false;

            SaveData cloud;
            try { cloud = JsonUtility.FromJson<SaveData>(cloudJson); }
            catch { return false; }
            if (cloud == null) return false;

            long mine = 0;
            try
            {
                // A local save that is missing or unreadable counts as stamped 0, so any cloud
                // save with a later stamp replaces it.
                if (File.Exists(Path))
                    mine = JsonUtility.FromJson<SaveData>(File.ReadAllText(Path))?.savedAtTicks ?? 0;
            }
            catch { mine = 0; }

            // Equal stamps keep the local file; the cloud save must be strictly newer.
            if (cloud.savedAtTicks <= mine) return false;

            // The cloud text is written as received, then read back through Load like any save.
            File.WriteAllText(Path, cloudJson);
            return Load();
        }

        public void DeleteSave()
        {
            if (File.Exists(Path)) File.Delete(Path);
        }

        // --- small lists (JsonUtility hates dictionaries) -------------------

        static List<ItemCount> Pairs(IEnumerable<KeyValuePair<Item, int>> source)
        {
            var list = new List<ItemCount>();
            // Zero and negative counts are dropped, so an emptied slot is not written.
            if (source != null)
                foreach (var kv in source)
                    if (kv.Value > 0) list.Add(new ItemCount { item = (int)kv.Key, count = kv.Value });
            return list;
        }

        static List<KeyValuePair<Item, int>> Dict(List<ItemCount> list)
        {
            var result = new List<KeyValuePair<Item, int>>();
            // Pairs come back as a list, not a dictionary, so duplicate items stay separate
            // entries for Restore to handle.
            if (list != null)
                foreach (var ic in list) result.Add(new KeyValuePair<Item, int>((Item)ic.item, ic.count));
            return result;
        }
    }

    // --- the save file shape ------------------------------------------------
    // Plain flat data only — the same fields always exist, so they compare
    // and overwrite cleanly. IDs (int), ticks (long), Vector3, strings: the
    // types JsonUtility handles first time every time.

    [Serializable]
    public class SaveData
    {
        /// <summary>
        /// Apply branches on versions 6 and 10; raise this when a field changes meaning and branch
        /// on the old number there.
        /// </summary>
        public const int CurrentVersion = 10;

        public int version;
        public long savedAtTicks;          // GameClock — what offline time is measured from

        public Vector3 position;
        public float yaw;

        public int level = 1;
        public int xp;
        public int rupees;          // (older saves used sahteet; see Apply)
        /// <summary>
        /// Only read for saves before version 6; Capture never sets it, so new saves write 0 here.
        /// </summary>
        public int sahteet;
        public int tokens;
        public int dryDives;
        public int tokensToday;
        public long tokenDayTicks;
        public int playerClass;
        public List<ItemCount> bag = new List<ItemCount>();

        // Your gear — the drum, the sticks and the iron.
        public string dagger;
        public string drum;
        public string armor;
        public string anchor;
        public float daggerBonus;
        public float drumBonus;
        public float armorHealth;
        public float anchorBonus;
        public int questStep;
        public int questProgress;
        public int nextReward = -1;
        public List<RewardSave> unopenedRewards = new List<RewardSave>();

        /// <summary>
        /// JsonUtility keeps these initial values for fields a file does not contain, which is how
        /// an older save gets level 1, nextReward -1 and Arabic first.
        /// </summary>
        public bool arabicFirst = true;

        public List<PlotSave> plots = new List<PlotSave>();
        public List<PenSave> pens = new List<PenSave>();
        public List<NodeSave> nodes = new List<NodeSave>();

        // The lodges you've found along the way and your
        // milestones — words only, so the file stays flat.
        public List<string> teleports = new List<string>();
        public List<string> achievements = new List<string>();
        public int achievementPoints;

        // Your horses and what they're carrying.
        public List<string> horses = new List<string>();
        public string activeHorse;
        public List<string> cargo = new List<string>();

        // The character you made.
        public string appearance = "";
        public string characterName = "";
        public bool characterCreated;
    }

    [Serializable] public class NodeSave
    {
        public string key;
        public long readyAtTicks;
    }

    [Serializable] public class ItemCount { public int item; public int count; }

    [Serializable]
    public class PlotSave
    {
        public string name;                 // keys the plot in the world
        public bool owned;
        public long leaseEndsTicks;
        public int built;
        public int plan;                    // which house plan
        public int stage;
        public int sahteetDelivered;        // (really rupees from v6; see Apply)
        public List<ItemCount> delivered = new List<ItemCount>();
        public List<ItemCount> storage = new List<ItemCount>();
    }

    [Serializable]
    public class PenSave
    {
        public int kind;
        public int count;
        public int stock;
        public float fedRemaining;
        public float cycleElapsed;
    }

    [Serializable] public class RewardSave { public int chest; public int rarity; }
}
